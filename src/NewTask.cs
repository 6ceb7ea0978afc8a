/*
 * One download for DownloadFilesManager: where it comes from, where it is saved, and the status,
 * progress and error that its callback reads. TaskArgs and TasksArgs carry tasks in the manager's
 * events.
 */
namespace TaskManagerUtils
{
    using System;
    using System.Collections.Generic;

    public enum DownloadStatus
    {
        Waiting,
        Downloading,
        Succeeded,
        Failed
    }

    /// <summary>
    /// 下载任务
    /// </summary>
    public class NewTask
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="url">下载地址</param>
        /// <param name="saveFolder">保存目录（相对目录从程序目录的上一级算起）</param>
        /// <param name="fileName">保存的文件名</param>
        public NewTask(string url, string saveFolder, string fileName)
        {
            this.Url = url;
            this.SaveFolder = saveFolder;
            this.FileName = fileName;
            this.Status = DownloadStatus.Waiting;
        }

        public string Url { get; private set; }

        public string SaveFolder { get; private set; }

        public string FileName { get; private set; }

        /// <summary>
        /// 是否使用断点续传
        /// </summary>
        public bool IsUsedBreakpoint { get; set; }

        public DownloadStatus Status { get; set; }

        /// <summary>
        /// 下载进度（百分比）
        /// </summary>
        public int Progress { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// 成功、失败、下载中都会回调
        /// </summary>
        public Action<NewTask> CallBackTask { get; set; }
    }

    public class TaskArgs : EventArgs
    {
        public TaskArgs(NewTask task)
        {
            this.Task = task;
        }

        public NewTask Task { get; private set; }
    }

    public class TasksArgs : EventArgs
    {
        public TasksArgs(List<NewTask> tasks)
        {
            this.Tasks = tasks;
        }

        public List<NewTask> Tasks { get; private set; }
    }
}
