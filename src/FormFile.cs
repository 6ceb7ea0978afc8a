/*
 * Holds one file to upload with its relative key, save name, status, conflict mode and a position
 * value. FormFiles is the per-task list of these entries, together with the total size, total
 * count, content type and task id that are handed to the executor.
 */
namespace FileManager
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// 文件
    /// </summary>
    public class FormFile
    {
        /// <summary>
        /// 文件传输器状态
        /// </summary>
        public long Position { get; set; }

        /// <summary>
        /// 文件状态
        /// </summary>
        public FileStatus FileStatusMode { get; set; }

        /// <summary>
        /// 文件唯一标识
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// 保存的文件名
        /// </summary>
        public string SavedFileName { get; set; }

        /// <summary>
        /// 文件句柄
        /// </summary>
        public FileInfo File { get; private set; }

        /// <summary>
        /// 文件冲突处理模式
        /// </summary>
        public FileConflictOperate FileConflictOperateMode { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="key"></param>
        /// <param name="file"></param>
        public FormFile(string key, FileInfo file)
        {
            // Every entry starts in Init with Ask as its conflict mode, and the task classes then
            // overwrite the mode with their own default. The saved name defaults to the file's own
            // name. A null file throws here.
            this.FileStatusMode = FileStatus.Init;
            this.Key = key;
            this.File = file;
            this.SavedFileName = Path.GetFileName(file.FullName);
            this.FileConflictOperateMode = FileConflictOperate.Ask;
        }
    }

    /// <summary>
    /// 重载，上传统一格式化
    /// </summary>
    public class FormFiles
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="taskId"></param>
        public FormFiles(string taskId)
        {
            // The list starts empty and the totals start at zero. The task classes fill both while
            // they collect files.
            this.ContentType = "application/x-www-form-urlencoded";
            this.Files = new List<FormFile>();
            this.TaskId = taskId;
        }

        /// <summary>
        /// 以键值对形式存储的文件列表
        /// </summary>
        public List<FormFile> Files { get; set; }

        /// <summary>
        /// 文件总大小
        /// </summary>
        public long TotalFileSize { get; set; }

        /// <summary>
        /// 文件总个数
        /// </summary>
        public int TotalFileCount { get; set; }

        /// <summary>
        /// Content-Type字符集
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; set; }
    }
}
