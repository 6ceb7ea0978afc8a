/*
 * Holds upload tasks keyed by id and drives them from one background worker that polls once a
 * second. The worker picks the first task in Init, Retry, Resume or SolveFileConflict state and
 * calls the matching task method. For Init it first wires a fresh FileUploadExecutor whose events
 * set the task status and forward to the task's callback. The public methods only change a task's
 * status under the lock and leave the work to the worker. A 500 ms timer re-arms a shared flag, so
 * progress reaches callbacks at most once per tick.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FileManager
{
    public class FileUploadManager
    {
        /// <summary>
        /// Shared by all tasks. The timer sets it and the first progress event to pass clears it,
        /// so throttling applies to all tasks together.
        /// </summary>
        private volatile bool mIsCanTriggerProgress;

        /// <summary>
        /// Guarded by mLock, since the worker thread and the public methods both use it.
        /// </summary>
        private Dictionary<string, FileUploadTask> mFileUploadTaskDict;

        public bool IsConnected { set; get; }

        private object mLock = new object();

        public FileUploadManager()
        {
            mProgressTimer = new Timer(ProgressTimerCallback);

            mFileUploadTaskDict = new Dictionary<string, FileUploadTask>();
        }

        /// <summary>
        /// 开始
        /// </summary>
        public void Start()
        {
            // Repeated calls while running are ignored.
            if (mIsWorking)
            {
                return;
            }

            mIsWorking = true;

            mIsCanTriggerProgress = true;

            // First tick fires immediately, then every 500 ms.
            mProgressTimer.Change(0, 500);

            // A worker left by a Stop just before this Start sees a newer id and exits, so only
            // one worker runs.
            int workerId = ++mWorkerId;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (mIsWorking && workerId == mWorkerId)
                {
                    FileUploadTask task = null;
                    lock (mLock)
                    {
                        // Takes the first match in dictionary enumeration order. The lock is
                        // released before the task method runs.
                        task = mFileUploadTaskDict.Values.Where(
                                ti =>
                                    ti.TaskStatusMode == FileUploadTask.TaskStatus.Init ||
                                    ti.TaskStatusMode == FileUploadTask.TaskStatus.Retry ||
                                    ti.TaskStatusMode == FileUploadTask.TaskStatus.Resume ||
                                    ti.TaskStatusMode == FileUploadTask.TaskStatus.SolveFileConflict)
                            .FirstOrDefault();
                    }

                    if (task != null)
                    {
                        if (task.TaskStatusMode == FileUploadTask.TaskStatus.Resume)
                        {
                            task.Resume();
                        }
                        //重试
                        else if (task.TaskStatusMode == FileUploadTask.TaskStatus.Retry)
                        {
                            task.Retry();
                        }
                        //解决冲突
                        else if (task.TaskStatusMode == FileUploadTask.TaskStatus.SolveFileConflict)
                        {
                            task.SolveFileConflict();
                        }
                        //全新
                        else
                        {
                            MoveNext(task);
                        }
                    }

                    // A status set by Retry, Resume or SolveFileConflict is picked up on a later
                    // pass after this sleep.
                    Thread.Sleep(1000);
                }
            });
        }

        private void MoveNext(FileUploadTask task)
        {
            // A new executor per task, so the handlers wired here only ever touch this task.
            FileUploadExecutor executor = new FileUploadExecutor();

            executor.FileUploadProgress += (s, e) =>
            {
                if (mIsCanTriggerProgress)
                {
                    // Only a progress event that passes the throttle sets Uploading and reaches
                    // the callback; the rest are dropped.
                    task.TaskStatusMode = FileUploadTask.TaskStatus.Uploading;
                    task.CallBack(task.TaskStatusMode, e);
                    mIsCanTriggerProgress = false;
                }
            };
            executor.FileUploadSucceeded += (s, e) =>
            {
                task.TaskStatusMode = FileUploadTask.TaskStatus.Succeeded;
                task.CallBack(task.TaskStatusMode, e);
            };
            executor.FileUploadFailed += (s, e) =>
            {
                task.TaskStatusMode = FileUploadTask.TaskStatus.Failed;
                task.CallBack(task.TaskStatusMode, e);
            };
            executor.FileUploadCancel += (s, e) =>
            {
                task.TaskStatusMode = FileUploadTask.TaskStatus.UploadCancel;
                task.CallBack(task.TaskStatusMode, e);
            };
            executor.FileUploadConflicted += (s, e) =>
            {
                task.TaskStatusMode = FileUploadTask.TaskStatus.FileConflict;
                task.CallBack(task.TaskStatusMode, e);
            };
            executor.FileUploadFinished += (sender, e) =>
            {
                task.TaskStatusMode = FileUploadTask.TaskStatus.UploadFinished;
                // Finished passes null args, so callbacks must accept null.
                task.CallBack(task.TaskStatusMode, null);
            };

            // Stored before Execute so Remove can reach it and set IsCancel.
            task.Executor = executor;
            task.Execute();
        }

        /// <summary>
        /// 增加
        /// </summary>
        public void Add(FileUploadTask task)
        {
            Logger.Logger.GetLogger(this).Info("begin 添加任务：" + task.Id);
            lock (mLock)
            {
                // A task whose id is already present is ignored, keeping the existing entry.
                if (!mFileUploadTaskDict.ContainsKey(task.Id))
                {
                    mFileUploadTaskDict.Add(task.Id, task);
                }
            }
            Logger.Logger.GetLogger(this).Info("end 添加任务：" + task.Id);
        }

        public bool Remove(string taskId)
        {
            Logger.Logger.GetLogger(this).Info("begin 移除任务：" + taskId);
            lock (mLock)
            {
                if (mFileUploadTaskDict.ContainsKey(taskId))
                {
                    FileUploadTask ti;
                    if (mFileUploadTaskDict.TryGetValue(taskId, out ti))
                    {
                        // Cancellation is only a flag that the executor notices at its next check;
                        // the entry itself is removed at once.
                        // A task that the worker has not started yet has no executor to cancel.
                        ti.TaskStatusMode = FileUploadTask.TaskStatus.UploadCancel;
                        if (ti.Executor != null)
                        {
                            ti.Executor.IsCancel = true;
                        }
                    }
                    // True when the task was present and removed; false for an unknown id.
                    return mFileUploadTaskDict.Remove(taskId);
                }
            }
            Logger.Logger.GetLogger(this).Info("end 移除任务：" + taskId);
            return false;
        }

        /// <summary>
        /// 重试
        /// </summary>
        /// <param name="taskId"></param>
        public void Retry(string taskId)
        {
            Logger.Logger.GetLogger(this).Info("begin 重试任务：" + taskId);
            lock (mLock)
            {
                FileUploadTask ti;
                if (mFileUploadTaskDict.TryGetValue(taskId, out ti))
                {
                    // Only flags the task; the worker loop calls Retry on it on a later pass.
                    ti.TaskStatusMode = FileUploadTask.TaskStatus.Retry;
                }
                else
                {
                    Logger.Logger.GetLogger(this).Info("重试时拿任务失败：" + taskId);
                }
            }
            Logger.Logger.GetLogger(this).Info("end 重试任务：" + taskId);
        }

        public void Resume(string taskId)
        {
            Logger.Logger.GetLogger(this).Info("begin 跳过任务：" + taskId);
            lock (mLock)
            {
                FileUploadTask ti;
                if (mFileUploadTaskDict.TryGetValue(taskId, out ti))
                {
                    // Like Retry, but leads the worker to call Resume.
                    ti.TaskStatusMode = FileUploadTask.TaskStatus.Resume;
                }
                else
                {
                    Logger.Logger.GetLogger(this).Info("跳过上传文件时拿任务失败：" + taskId);
                }
            }
            Logger.Logger.GetLogger(this).Info("end 跳过任务：" + taskId);
        }

        /// <summary>
        /// 解决冲突文件
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="operateMode"></param>
        /// <param name="isAllUse"></param>
        public void SolveFileConflict(string taskId, FileConflictOperate operateMode, bool isAllUse)
        {
            lock (mLock)
            {
                FileUploadTask ti;
                if (mFileUploadTaskDict.TryGetValue(taskId, out ti))
                {
                    ti.TaskStatusMode = FileUploadTask.TaskStatus.SolveFileConflict;
                    // Hands the chosen mode and isAllUse to the task before the worker calls
                    // SolveFileConflict on it.
                    ti.SetCurSolveFileConflictMode(operateMode, isAllUse);
                }
                else
                {
                    Logger.Logger.GetLogger(this).Info("解决上传文件冲突时，拿任务失败：" + taskId);
                }
            }
        }

        public void Stop()
        {
            // The worker loop exits after its current sleep, and all tasks are dropped from the
            // dictionary.
            mIsWorking = false;
            mProgressTimer.Change(Timeout.Infinite, Timeout.Infinite);
            lock (mLock)
            {
                mFileUploadTaskDict.Clear();
            }
        }

        private void ProgressTimerCallback(object obj)
        {
            // Re-arms progress forwarding on every tick.
            mIsCanTriggerProgress = true;
        }
        #region member variables
        protected System.Threading.Timer mProgressTimer = null;
        private volatile bool mIsWorking = false;
        private volatile int mWorkerId = 0;
        #endregion
    }
}
