/*
 * Uploads a single file. Execute wraps it in a one-entry FormFiles keyed by "/" plus its name and
 * passes that list to the executor. Retry, Resume and SolveFileConflict resubmit the same list
 * after setting the task to Uploading.
 */
namespace FileManager
{
    using System;

    using System.IO;


    /// <summary>
    /// 文件执行类
    /// </summary>
    public class FileTask : FileUploadTask
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="id"></param>
        /// <param name="baseUri"></param>
        /// <param name="filePath"></param>
        public FileTask(string id, Uri baseUri, string filePath)
            : base(id, baseUri, filePath)
        {
        }

        /// <summary>
        /// 执行
        /// </summary>
        public override void Execute()
        {
            //1.遍历任务目录
            //2.组织Http所需参数
            //3.执行并回调
            FileInfo file = new FileInfo(this.TaskPath);

            // A missing file leaves the task in Init with no FormFiles, so later Retry, Resume and
            // SolveFileConflict calls do nothing.
            if (file.Exists)
            {
                this.TaskStatusMode = TaskStatus.Uploading;

                this.FormFiles = new FormFiles(this.Id);

                // The key keeps only the file name and drops the directory. For example,
                // C:\docs\a.txt gives "/a.txt".
                FormFile formFile = new FormFile("/" + file.Name, file);

                //添加文件冲突处理模式
                formFile.FileConflictOperateMode = this.DefaultFileConflictOperateMode;

                this.FormFiles.Files.Add(formFile);
                this.FormFiles.TotalFileCount = 1;
                this.FormFiles.TotalFileSize = file.Length;

                this.Executor.Action(this.mBaseUri, this.FormFiles);
            }
        }

        public override void Retry()
        {
            if (this.FormFiles != null)
            {
                this.TaskStatusMode = TaskStatus.Uploading;

                if (this.FormFiles.Files.Count != 0)
                {
                    // Only the single entry is marked Retry, and its previous status is
                    // overwritten whatever it was.
                    this.FormFiles.Files[0].FileStatusMode = FileStatus.Retry;
                }

                this.Executor.Action(this.mBaseUri, this.FormFiles);
            }
        }

        public override void Resume()
        {
            if (this.FormFiles != null)
            {
                this.TaskStatusMode = TaskStatus.Uploading;

                this.Executor.Action(this.mBaseUri, this.FormFiles);
            }
        }

        public override void SolveFileConflict()
        {
            if (this.FormFiles != null)
            {
                this.TaskStatusMode = TaskStatus.Uploading;

                this.Executor.Action(this.mBaseUri, this.FormFiles);
            }
        }
    }
}
