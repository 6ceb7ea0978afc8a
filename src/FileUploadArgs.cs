/*
 * Carries progress data for one upload task. The constructor fills the task id, file index, file
 * name and file count, and converts the byte sizes into megabyte strings. Status, progress
 * percentages and error text are left at their defaults for callers to set.
 */
using System;

namespace FileManager
{
    /// <summary>
    /// 回调状态参数（时时进度）
    /// </summary>
    public class FileUploadArgs : EventArgs
    {
        /// <summary>
        /// 请求任务ID
        /// </summary>
        public string TaskId { get; set; }

        /// <summary>
        /// 任务状态
        /// </summary>
        public int UploadStatus { get; set; }

        /// <summary>
        /// 文件索引
        /// </summary>
        public int CurrentFileIndex { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public string CurrentFileSize { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string CurrentFileName { get; set; }

        /// <summary>
        /// 当前文件进度
        /// </summary>
        public int CurrentFileProgres { get; set; }

        /// <summary>
        /// 文件总大小
        /// </summary>
        public string TotalFileSize { get; set; }

        /// <summary>
        /// 文件总个数
        /// </summary>
        public int TotalFileCount { get; set; }

        /// <summary>
        /// 总文件进度
        /// </summary>
        public int TotalFileProgres { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// 计算文件大小
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="currentFileIndex"></param>
        /// <param name="currentFileName"></param>
        /// <param name="currentFileSize"></param>
        /// <param name="totalFileSize"></param>
        /// <param name="totalFileCount"></param>
        public FileUploadArgs(string taskId, int currentFileIndex, string currentFileName, long currentFileSize, long totalFileSize, int totalFileCount)
        {
            this.TaskId = taskId;
            this.CurrentFileIndex = currentFileIndex;
            this.CurrentFileName = currentFileName;
            // Bytes are divided by 1024 twice and formatted with "F", which uses the current
            // culture's default number of decimals. For example, 1,572,864 bytes become 1.5 and
            // are shown as "1.50" where two decimals apply. A size of zero gives "0.00".
            this.CurrentFileSize = (currentFileSize / 1024.0 / 1024.0).ToString("F");
            this.TotalFileSize = (totalFileSize / 1024.0 / 1024.0).ToString("F");
            this.TotalFileCount = totalFileCount;
        }
    }
}
