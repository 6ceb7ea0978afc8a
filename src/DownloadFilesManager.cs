/*
 * Downloads queued tasks over HTTP, one at a time, on one background worker that Start() sets
 * going. Each body is saved in 8 KB chunks; a task that uses breakpoints goes on from the bytes of
 * a partial file with a Range request. Success, failure and progress are raised as events.
 * ClearAllTaskList drops the queued tasks and stops the running one at its next chunk, with no
 * event for them.
 */
namespace TaskManagerUtils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// 文件下载管理器
    /// </summary>
    public class DownloadFilesManager
    {
        public event EventHandler<TaskArgs> DownloadSucceeded;

        public event EventHandler<TaskArgs> DownloadFailed;

        public event EventHandler<TasksArgs> Downloading;

        /// <summary>
        /// Both lists are guarded by mLock, since the worker thread and the public methods use them.
        /// </summary>
        private List<NewTask> mWaitingTasks = new List<NewTask>();

        private List<NewTask> mDownloadingTasks = new List<NewTask>();

        private object mLock = new object();

        private volatile bool mIsWorking = false;

        /// <summary>
        /// 开始
        /// </summary>
        public void Start()
        {
            if (mIsWorking)
            {
                return;
            }

            mIsWorking = true;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (mIsWorking)
                {
                    NewTask task = null;
                    lock (mLock)
                    {
                        if (mWaitingTasks.Count != 0)
                        {
                            task = mWaitingTasks[0];
                            mWaitingTasks.RemoveAt(0);
                            mDownloadingTasks.Add(task);
                        }
                    }

                    if (task != null)
                    {
                        Download(task);
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
            });
        }

        /// <summary>
        /// 添加下载任务
        /// </summary>
        /// <param name="task"></param>
        /// <param name="isAppend">true 排在队尾，false 排在队首</param>
        public void AddTask(NewTask task, bool isAppend)
        {
            lock (mLock)
            {
                mWaitingTasks.Insert(isAppend ? mWaitingTasks.Count : 0, task);
            }
        }

        /// <summary>
        /// 清空所有任务列表
        /// </summary>
        public void ClearAllTaskList()
        {
            lock (mLock)
            {
                mWaitingTasks.Clear();
                mDownloadingTasks.Clear();
            }
        }

        private void Download(NewTask task)
        {
            // A relative folder is joined to the parent of the application base directory, as
            // FileDownload.FileIsExists resolves it.
            string folder = task.SaveFolder;
            if (!Path.IsPathRooted(folder))
            {
                folder = Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName, folder);
            }

            string filePath = Path.Combine(folder, task.FileName);
            task.Status = DownloadStatus.Downloading;
            try
            {
                Directory.CreateDirectory(folder);

                long position = task.IsUsedBreakpoint && File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
                var req = (HttpWebRequest)WebRequest.Create(task.Url);
                if (position != 0)
                {
                    req.AddRange(position);
                }

                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                {
                    // A server that ignores the Range sends the whole file, which then replaces the
                    // partial one.
                    if (res.StatusCode != HttpStatusCode.PartialContent)
                    {
                        position = 0;
                    }

                    long totalSize = position + res.ContentLength;
                    using (Stream rs = res.GetResponseStream())
                    using (FileStream fs = new FileStream(filePath, position == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write))
                    {
                        byte[] buffer = new byte[8192]; //8KB
                        int n = 0;
                        while ((n = rs.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            if (!IsDownloading(task))
                            {
                                return;
                            }

                            fs.Write(buffer, 0, n);
                            position += n;

                            // Raised when the whole percentage changes, not for every chunk.
                            int progress = totalSize > 0 ? (int)(position * 100 / totalSize) : 0;
                            if (progress != task.Progress)
                            {
                                task.Progress = progress;
                                OnDownloading();
                            }
                        }
                    }
                }

                task.Progress = 100;
                task.Status = DownloadStatus.Succeeded;
                OnEvent(DownloadSucceeded, task);
            }
            catch (Exception ex)
            {
                if (IsDownloading(task))
                {
                    task.ErrorMessage = ex.Message;
                    task.Status = DownloadStatus.Failed;
                    OnEvent(DownloadFailed, task);
                }
            }
            finally
            {
                lock (mLock)
                {
                    mDownloadingTasks.Remove(task);
                }
            }
        }

        private bool IsDownloading(NewTask task)
        {
            lock (mLock)
            {
                return mDownloadingTasks.Contains(task);
            }
        }

        private void OnDownloading()
        {
            if (Downloading != null)
            {
                List<NewTask> tasks;
                lock (mLock)
                {
                    tasks = mDownloadingTasks.ToList();
                }

                Downloading(this, new TasksArgs(tasks));
            }
        }

        private void OnEvent(EventHandler<TaskArgs> handler, NewTask task)
        {
            if (handler != null)
            {
                handler(this, new TaskArgs(task));
            }
        }
    }
}
