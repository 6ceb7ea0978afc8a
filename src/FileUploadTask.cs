/*
 * Defines the shared state of an upload job: an id, a base URI, an absolute path, a status, an
 * executor and the FormFiles list. Subclasses build FormFiles in Execute and rebuild or reuse it
 * in Retry, Resume and SolveFileConflict, then hand it with the base URI to the executor. The
 * conflict mode can be set for one file or for all files, but only once FormFiles exists. Until a
 * subclass has built FormFiles, the conflict-mode setter does nothing.
 */
namespace FileManager
{
    using System;

    /// <summary>
    /// 文件上传任务
    /// </summary>
    public abstract class FileUploadTask
    {
        /// <summary>
        /// 任务状态
        /// </summary>
        public enum TaskStatus
        {
            Init,
            UploadWaiting,
            Uploading,
            Failed,
            Succeeded,
            UploadPaused,
            UploadCancel,
            Resume,
            Retry,
            FileConflict,
            SolveFileConflict,
            UploadFinished
        }

        /// <summary>
        /// 上传基础地址(不包括真实路径)
        /// </summary>
        protected Uri mBaseUri;

        /// <summary>
        /// 执行
        /// </summary>
        public abstract void Execute();

        /// <summary>
        /// In both subclasses, Retry, Resume and SolveFileConflict return without action
        /// while FormFiles is null, so Execute has to run first.
        /// </summary>
        public abstract void Retry();

        public abstract void Resume();

        public abstract void SolveFileConflict();

        /// <summary>
        /// 真实路径（绝对）
        /// </summary>
        public string TaskPath { get; private set; }

        /// <summary>
        /// 标识
        /// </summary>
        public string Id { get; protected set; }

        /// <summary>
        /// Http全局参数
        /// </summary>
        public FormFiles FormFiles { get; protected set; }

        /// <summary>
        /// 状态回调
        /// </summary>
        public Action<TaskStatus, FileUploadArgs> CallBack { get; set; }

        /// <summary>
        /// 任务状态
        /// </summary>
        public TaskStatus TaskStatusMode { get; set; }

        /// <summary>
        /// 任务执行器
        /// </summary>
        public IFileUploadExecutor Executor { get; set; }

        /// <summary>
        /// 文件冲突默认处理方式
        /// </summary>
        public FileConflictOperate DefaultFileConflictOperateMode { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="id">任务ID</param>
        /// <param name="baseUri">上传基础地址(不包括真实路径)</param>
        /// <param name="filePath">文件路径</param>
        public FileUploadTask(string id, Uri baseUri, string filePath)
        {
            this.Id = id;
            this.mBaseUri = baseUri;

            if (!System.IO.Path.IsPathRooted(filePath))
            {
                filePath = string.Format("../{0}", filePath);

                filePath = new System.IO.DirectoryInfo(filePath).FullName;
            }

            this.TaskPath = filePath;

            // New tasks start in Init with conflicts set to Ask. Subclasses copy
            // DefaultFileConflictOperateMode onto each FormFile they create, so changing it only
            // affects files built afterwards.
            this.TaskStatusMode = TaskStatus.Init;

            this.DefaultFileConflictOperateMode = FileConflictOperate.Ask;
        }

        /// <summary>
        /// 设置文件冲突模式（文件覆盖，文件跳过）
        /// </summary>
        /// <param name="operateMode"></param>
        public void SetCurSolveFileConflictMode(FileConflictOperate operateMode, bool isAllUse)
        {
            if (this.FormFiles != null)
            {
                // With isAllUse, every file gets the mode whatever its status. Otherwise only the
                // first file currently in FileConflict is changed, so each call settles one
                // conflict.
                if (isAllUse)
                {
                    foreach (FormFile formFile in this.FormFiles.Files)
                    {
                        //重置文件冲突处理模式
                        formFile.FileConflictOperateMode = operateMode;
                    }
                }
                else
                {
                    foreach (FormFile formFile in this.FormFiles.Files)
                    {
                        if (formFile.FileStatusMode == FileStatus.FileConflict)
                        {
                            //重置文件冲突处理模式
                            formFile.FileConflictOperateMode = operateMode;
                            break;
                        }
                    }
                }
            }
        }
    }
}
