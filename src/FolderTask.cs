/*
 * Uploads the files of a directory tree. An optional list of patterns is joined into one
 * case-insensitive regular expression anchored at the end of the path. Execute walks the tree
 * recursively, collecting non-hidden matching files with keys relative to the root, and the
 * executor receives the resulting FormFiles. Retry, Resume and SolveFileConflict each replace the
 * file list with a status-filtered subset before resubmitting. Entries dropped by one call are
 * therefore gone for every later call, while TotalFileSize and TotalFileCount keep the values set
 * in Execute.
 */
namespace FileManager
{
    using System;
    using System.Collections.Generic;

    using System.IO;

    using System.Linq;


    using System.Text.RegularExpressions;

    /// <summary>
    /// 文件夹上传
    /// </summary>
    public class FolderTask : FileUploadTask
    {
        /// <summary>
        /// 文件过滤正则表达式
        /// </summary>
        private Regex mFilterReg;

        /// <summary>
        /// 构造方法（以文件夹形式定义）
        /// </summary>
        /// <param name="id"></param>
        /// <param name="baseUri"></param>
        /// <param name="folderPath"></param>
        public FolderTask(string id, Uri baseUri, string folderPath)
            : base(id, baseUri, folderPath)
        {
        }

        /// <summary>
        /// 构造方法（以Excel形式定义）
        /// </summary>
        /// <param name="id"></param>
        /// <param name="baseUri"></param>
        /// <param name="folderPath"></param>
        /// <param name="filterList"></param>
        public FolderTask(string id, Uri baseUri, string folderPath, List<string> filterList)
            : base(id, baseUri, folderPath)
        {
            // Each filter is inserted as raw regex text, so characters such as '.' keep their
            // regex meaning. For example, filters "\.xls" and "\.xlsx" give "((\.xls)|(\.xlsx))$".
            // An empty list leaves mFilterReg null, which accepts every file. A null list throws
            // at the foreach.
            string filterRegStr = null;

            foreach (string filter in filterList)
            {
                if (filterRegStr != null)
                {
                    filterRegStr += "|";
                }

                filterRegStr += "(" + filter + ")";
            }

            if (filterRegStr != null)
            {
                filterRegStr = "(" + filterRegStr + ")$";

                this.mFilterReg = new Regex(filterRegStr, RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// 执行
        /// </summary>
        public override void Execute()
        {
            //1.遍历目录（过滤表达式）
            //2.组织Http参数
            //3.执行并回调
            this.TaskStatusMode = TaskStatus.Uploading;

            // Each Execute creates a fresh FormFiles, so files and totals from an earlier run are
            // discarded. If the folder does not exist, the executor still receives an empty list.
            this.FormFiles = new FormFiles(this.Id);

            this.RecursionDirectory(this.TaskPath, this.TaskPath);			

            this.Executor.Action(this.mBaseUri, this.FormFiles);
        }

        /// <summary>
        /// 递归目录
        /// </summary>
        /// <param name="rootDirectory"></param>
        /// <param name="currentDirectory"></param>
        private void RecursionDirectory(string rootDirectory, string currentDirectory)
        {
            DirectoryInfo directory = new DirectoryInfo(currentDirectory);

            if (directory.Exists)
            {
                // Entries are taken in the order GetFileSystemInfos returns them, with files and
                // subfolders mixed. Each subfolder is fully walked before the next entry is
                // handled.
                FileSystemInfo[] fileSystemInfos = directory.GetFileSystemInfos();

                foreach (FileSystemInfo fileSystemInfo in fileSystemInfos)
                {
                    if (fileSystemInfo is FileInfo)
                    {
                        string key = fileSystemInfo.FullName.Replace(rootDirectory, "").Replace("\\", "/");

                        FileInfo fileInfo = fileSystemInfo as FileInfo;

                        // Hidden files are skipped, but the else branch below still descends into
                        // hidden folders. The regex is tested on the full path, and because of the
                        // "$" anchor only the end of that path decides the match.
                        if (fileInfo != null)
                        {
                            //非隐藏 且 文件名符合正则表达式
                            if ((fileInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden && (this.mFilterReg == null || this.mFilterReg.IsMatch(fileInfo.FullName)))
                            {
                                //累加文件总大小
                                this.FormFiles.TotalFileSize += fileInfo.Length;
                                //累加文件总数
                                this.FormFiles.TotalFileCount++;

                                FormFile formFile = new FormFile(key, fileInfo);

                                //添加文件冲突处理模式
                                formFile.FileConflictOperateMode = this.DefaultFileConflictOperateMode;

                                this.FormFiles.Files.Add(formFile);
                            }
                        }
                    }
                    else
                    {
                        // The original root is passed down unchanged, so keys stay relative to the
                        // top folder at every depth.
                        this.RecursionDirectory(rootDirectory, fileSystemInfo.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// 重试
        /// </summary>
        public override void Retry()
        {
            if (this.FormFiles != null)
            {
                this.TaskStatusMode = TaskStatus.Uploading;

                List<FormFile> fileList = new List<FormFile>();

                foreach (FormFile formFile in this.FormFiles.Files)
                {
                    switch (formFile.FileStatusMode)
                    {
                        // Init files have not been sent yet and are kept as they are. Failed files
                        // are marked Retry and kept. Files in every other status are left out of
                        // the new list.
                        case FileStatus.Init:
                            fileList.Add(formFile);
                            break;
                        case FileStatus.Failed:
                            formFile.FileStatusMode = FileStatus.Retry;
                            fileList.Add(formFile);
                            break;
                        default:
                            break;
                    }
                }

                this.FormFiles.Files = fileList;

                this.Executor.Action(this.mBaseUri, this.FormFiles);
            }
        }

        public override void Resume()
        {
            if (this.FormFiles != null)
            {
                this.TaskStatusMode = TaskStatus.Uploading;

                // Only files still in Init are kept, so failed and conflicting files are
                // discarded.
                this.FormFiles.Files = this.FormFiles.Files.Where(c => c.FileStatusMode == FileStatus.Init).ToList();

                this.Executor.Action(this.mBaseUri, this.FormFiles);
            }
        }

        public override void SolveFileConflict()
        {
            if (this.FormFiles != null)
            {
                this.TaskStatusMode = TaskStatus.Uploading;

                // Unsent files and files waiting on a conflict go back to the executor. The
                // conflicting files carry whatever mode SetCurSolveFileConflictMode gave them, and
                // failed files are dropped.
                this.FormFiles.Files = this.FormFiles.Files.Where(c => c.FileStatusMode == FileStatus.Init || c.FileStatusMode == FileStatus.FileConflict).ToList();

                this.Executor.Action(this.mBaseUri, this.FormFiles);
            }
        }
    }
}
