/*
 * Wraps a download manager that it creates and starts in its own constructor, and re-raises that
 * manager's success, failure and progress events to its own subscribers with itself as sender,
 * then calls the CallBackTask of each affected task. Tasks added here are queued with breakpoint
 * use switched off. Cancelling clears the manager's lists and then announces the cancel. A static
 * helper separately checks whether a downloaded file exists at a path resolved against the parent
 * of the application base directory, and can also require a matching MD5 string.
 */
namespace FileManager
{
    using System;

    using Tools;

    using TaskManagerUtils;

    /// <summary>
    /// 文件下载管理类
    /// </summary>
    public class FileDownload
    {
        /// <summary>
        /// 文件下载管理对象
        /// </summary>
        private DownloadFilesManager mDownloadFilesManager;

        public event EventHandler<TaskArgs> DownloadSucceeded;

        public event EventHandler<TaskArgs> DownloadFailed;

        public event EventHandler<TasksArgs> Downloading;

        public event EventHandler<EventArgs> DownloadCancel;

        /// <summary>
        /// 构造方法-创建文件下载管理对象
        /// </summary>
        public FileDownload()
        {
            // Each instance owns its own manager, which is created, subscribed to and started
            // here. Nothing is queued yet, so the manager starts with no tasks until AddTask is
            // called.
            mDownloadFilesManager = new DownloadFilesManager();
            mDownloadFilesManager.DownloadSucceeded += mDownloadFilesManager_DownloadSucceeded;
            mDownloadFilesManager.DownloadFailed += mDownloadFilesManager_DownloadFailed;
            mDownloadFilesManager.Downloading += mDownloadFilesManager_Downloading;
            mDownloadFilesManager.Start();
        }

        /// <summary>
        /// 添加下载任务
        /// </summary>
        /// <param name="task"></param>
        public void AddTask(NewTask task)
        {
            //不使用断点下载
            task.IsUsedBreakpoint = false;

            //向下载列表添加下载任务
            mDownloadFilesManager.AddTask(task, true);
        }

        /// <summary>
        /// 取消所有下载任务
        /// </summary>
        public void CancelAllTask()
        {
            // The lists are cleared first. DownloadCancel is raised afterwards with an empty
            // EventArgs, so it says nothing about which tasks were dropped.
            mDownloadFilesManager.ClearAllTaskList();

            if (DownloadCancel != null)
            {
                DownloadCancel(this, new EventArgs());
            }
        }

        /// <summary>
        /// 下载成功事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void mDownloadFilesManager_DownloadSucceeded(object sender, TaskArgs e)
        {
            // Subscribers of this wrapper are notified before the task's own callback runs. The
            // failure and progress handlers below keep the same order.
            if (DownloadSucceeded != null)
            {
                DownloadSucceeded(this, e);
            }

            // CallBackTask receives only the task itself, so one callback serves success, failure
            // and progress alike and has to read the task to tell these cases apart.
            if (e.Task.CallBackTask != null)
            {
                e.Task.CallBackTask(e.Task);
            }
        }

        /// <summary>
        /// 下载失败事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void mDownloadFilesManager_DownloadFailed(object sender, TaskArgs e)
        {
            if (DownloadFailed != null)
            {
                DownloadFailed(this, e);
            }

            if (e.Task.CallBackTask != null)
            {
                e.Task.CallBackTask(e.Task);
            }
        }

        /// <summary>
        /// 下载中事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void mDownloadFilesManager_Downloading(object sender, TasksArgs e)
        {
            if (Downloading != null)
            {
                Downloading(this, e);
            }

            // A progress event can carry several tasks, so every task in it that has a callback is
            // called once per event.
            foreach (NewTask task in e.Tasks)
            {
                if (task.CallBackTask != null)
                {
                    task.CallBackTask(task);
                }
            }
        }
        

        /// <summary>
        /// 验证路径是否存在，路径不存在则返回 false
        /// </summary>
        /// <param name="path">目录</param>
        /// <param name="fileName">文件名</param>
        /// <param name="md5">文件MD5</param>
        /// <returns></returns>
        public static bool FileIsExists(string path, string fileName, string md5 = null)
        {
            string filePath = string.Empty;

            //如果不是根路径-进行路径补全
            if (!System.IO.Path.IsPathRooted(path))
            {
                // A single trailing slash or backslash is dropped before the relative path is
                // joined to the parent of the application base directory. For example, "data/"
                // becomes "data" and then "<parent of base dir>\data".
                if (path.EndsWith("\\") || path.EndsWith("/"))
                {
                    path = path.Substring(0, path.Length - 1);
                }
                
                //获取相对路径（完成真实路径的拼接）
                path = System.IO.Path.Combine(new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName, path);
            }
           
            //拼接完整的文件路径
            filePath = System.IO.Path.Combine(path, fileName);

            // Without an MD5 only existence is checked. With one, the file is hashed and the
            // result must equal the given string exactly, using a case-sensitive comparison. An
            // empty or null hash counts as a mismatch.
            if (md5 == null)
            {
                return System.IO.File.Exists(filePath);
            }
            else
            {
                string saveMD5 = MD5Helper.GetMd5OfFile(filePath);

                //如果MD5不相同 则该文件已损坏
                if (string.IsNullOrEmpty(saveMD5) || saveMD5 != md5)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
    }
}
