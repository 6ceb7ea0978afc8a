/*
 * Uploads a batch of local files to a phone folder by HTTP POST, one file at a time, and reports
 * each outcome through events. Action first fetches the folder's listing with
 * getFilesListFromMobile. For each file it then uses that listing, the file's status and its
 * conflict mode to resume, rename, skip, overwrite or stop and ask. Bodies stream in 8 KB chunks,
 * with a Range header carrying any resume offset, and a progress event follows each chunk.
 * IsCancel is polled between files and between chunks, and the Finished event follows a fully
 * handled batch or a cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace FileManager
{
    public class FileUploadExecutor : IFileUploadExecutor
    {
        public event EventHandler<FileUploadArgs> FileUploadProgress;
        public event EventHandler<FileUploadArgs> FileUploadFailed;
        public event EventHandler<FileUploadArgs> FileUploadSucceeded;
        public event EventHandler<FileUploadArgs> FileUploadCancel;
        public event EventHandler<FileUploadArgs> FileUploadConflicted;
        public event EventHandler FileUploadFinished;

        /// <summary>
        /// Checked before each file and after each chunk read. When it is set mid-file, the request
        /// stream is closed without reading a response. Any exception thrown while it is set is
        /// reported as a cancel, not a failure.
        /// </summary>
        public bool IsCancel { get; set; }

        /// <summary>
        /// Runs synchronously on the caller's thread. Exceptions are caught and turned into Cancel
        /// or Failed events rather than rethrown. The index arithmetic below assumes Files is the
        /// tail of a task of TotalFileCount files, so a rerun keeps the task-wide numbering.
        /// </summary>
        public void Action(Uri baseUri, FormFiles formFiles)
        {
            // Bytes sent across all files in this call, used for the overall percentage against
            // TotalFileSize.
            long totalUploadedSize = 0;

            FileUploadArgs uploadArgs = null;
            FormFile curFile = null;

            // Counts files that succeeded or were skipped; the end check compares it with
            // Files.Count.
            int uploadedFileCount = 0;

            // Task-wide index of the current file, also read by the error report below.
            int currentFileIndex = 0;
            try
            {
                string error = null;
                // A failed listing is only logged. The returned list is then empty, so no clashes
                // are found and every file is sent as new.
                List<MobileFile> mobileFileList = getFilesListFromMobile(baseUri, out error);
                if (error != null)
                {
                    Logger.Logger.GetLogger(this).Error(error);
                }

                // Starts one below the task-wide index of the first pending file, because it is
                // incremented at the top of each pass. Example: TotalFileCount 10 with 4 pending
                // files gives 5, so the first pending file is numbered 6, the zero-based slot
                // after the 6 already handled.
                currentFileIndex = formFiles.TotalFileCount - formFiles.Files.Count - 1;
                foreach (var item in formFiles.Files)
                {
                    currentFileIndex++;

                    if (IsCancel)
                        break;

                    curFile = item;
                    // Until this file's args exist, an error is not reported against the previous
                    // file's.
                    uploadArgs = null;

                    long startUploadPostion = 0;

                    // Matches case-insensitively, under the current culture, against the local
                    // file name rather than SavedFileName.
                    var sameNameMobileFile = mobileFileList.Find(mobileFile => mobileFile.FileName != null && mobileFile.FileName.Equals(item.File.Name, StringComparison.CurrentCultureIgnoreCase));
                    if (sameNameMobileFile != null)
                    {
                        // A retried file continues from the size already on the phone. Example: if
                        // 400 of 1000 bytes arrived, sending resumes at offset 400.
                        if (curFile.FileStatusMode == FileStatus.Retry)
                        {
                            startUploadPostion = sameNameMobileFile.FileSize;
                            curFile.FileStatusMode = FileStatus.Uploading;
                        }
                        else if (curFile.FileConflictOperateMode == FileConflictOperate.Ask)
                        {
                            // Leaves the file in FileConflict. Below, that raises the conflict
                            // event and ends the loop, so later files wait until the task is
                            // rerun.
                            curFile.FileStatusMode = FileStatus.FileConflict;
                        }
                        // 重命名
                        else if (curFile.FileConflictOperateMode == FileConflictOperate.Rename)
                        {
                            // 更换文件名
                            string newFileName = null;
                            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(curFile.SavedFileName);
                            var fileExt = Path.GetExtension(curFile.SavedFileName);

                            // Tries name(1).ext, name(2).ext and so on, up to as many candidates
                            // as there are phone and pending files. It takes the first candidate
                            // that clashes with neither. Example: with a.txt and a(1).txt on the
                            // phone, a.txt is saved as a(2).txt.
                            for (int index = 1; index <= mobileFileList.Count + formFiles.Files.Count; index++)
                            {
                                newFileName = fileNameWithoutExt + "(" + index + ")" + fileExt;
                                var idx = mobileFileList.FindIndex(mobileFile => mobileFile.FileName != null && mobileFile.FileName.Equals(newFileName, StringComparison.CurrentCultureIgnoreCase));
                                if (idx == -1)
                                {
                                    var idxOfFormFiles = formFiles.Files.FindIndex(formFile => formFile.File.Name.Equals(newFileName, StringComparison.CurrentCultureIgnoreCase));
                                    if (idxOfFormFiles == -1)
                                    {
                                        break;
                                    }
                                }
                            }

                            curFile.SavedFileName = newFileName;
                            curFile.FileStatusMode = FileStatus.Uploading;
                        }
                        // 跳过
                        else if (curFile.FileConflictOperateMode == FileConflictOperate.Skip)
                        {
                            // Skipped files count as handled so the finished check can still pass.
                            uploadedFileCount++;
                            curFile.FileStatusMode = FileStatus.Skip;
                            continue;

                        }
                        // 覆盖
                        else
                        {
                            // Overwrite: sends under the same name from offset zero.
                            curFile.FileStatusMode = FileStatus.Uploading;
                        }
                    }
                    else
                    {
                        curFile.FileStatusMode = FileStatus.Uploading;
                    }

                    // Position is both the seek offset and the running byte count behind per-file
                    // progress.
                    curFile.Position = startUploadPostion;

                    // One args object per file, mutated and reused for every event about that
                    // file.
                    uploadArgs = new FileUploadArgs(formFiles.TaskId, currentFileIndex, curFile.SavedFileName, curFile.File.Length,
                        formFiles.TotalFileSize, formFiles.TotalFileCount);

                    if (curFile.FileStatusMode != FileStatus.FileConflict)
                    {
                        // Builds the URL from the escaped SavedFileName, so a renamed file lands
                        // under its new name.
                        var url = baseUri.AbsoluteUri + "/" + Uri.EscapeDataString(curFile.SavedFileName);
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        req.ContentType = formFiles.ContentType;
                        req.Method = "POST";
                        req.KeepAlive = false;
                        // An infinite timeout and no write buffering let large files stream
                        // straight out instead of being held in memory. Without buffering,
                        // ContentLength must be set before the request stream is opened.
                        req.Timeout = System.Threading.Timeout.Infinite;
                        req.AllowWriteStreamBuffering = false;
                        req.Credentials = CredentialCache.DefaultCredentials;

                        req.ServicePoint.Expect100Continue = true;

                        using (FileStream fs = File.Open(curFile.File.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (fs.CanSeek)
                            {
                                // Declares only the bytes left after the resume offset, 0 for an
                                // empty file.
                                req.ContentLength = fs.Length - curFile.Position;
                                //empth file no seek
                                if (fs.Length != 0)
                                {
                                    // For a non-empty file, seeks to the resume offset and sends
                                    // that offset as a Range. Example: a 1000-byte file at offset
                                    // 400 gives ContentLength 600 and Range bytes=400-. An empty
                                    // file skips both.
                                    fs.Seek(curFile.Position, SeekOrigin.Begin);
                                    setRange(req, curFile.Position);
                                }
                            }
                            else
                            {
                                // A non-seekable stream restarts from zero and declares the whole
                                // length.
                                curFile.Position = 0;
                                req.ContentLength = fs.Length;
                            }

                            using (Stream rs = req.GetRequestStream())
                            {
                                byte[] buffer = new byte[8192]; //8KB
                                int n = 0;
                                // Stops at end of file or as soon as IsCancel is seen; the request
                                // stream is then disposed with the rest unsent.
                                while ((n = fs.Read(buffer, 0, buffer.Length)) != 0 && !IsCancel)
                                {
                                    rs.Write(buffer, 0, n);
                                    curFile.Position += n;
                                    totalUploadedSize += n;

                                    // Integer percentages. Example: 4096 of 8192 bytes gives 50.
                                    uploadArgs.CurrentFileProgres = (int)(curFile.Position * 100 / curFile.File.Length);
                                    uploadArgs.TotalFileProgres = (int)(totalUploadedSize * 100 / formFiles.TotalFileSize);

                                    OnFileUploadProgress(uploadArgs);
                                }
                            }
                        }

                        // After a cancel the response is never read; the request is aborted just
                        // below either way.
                        if (!IsCancel)
                        {
                            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                            {
                                // Only status 200 counts as success. Any other status marks the
                                // file Failed, and the loop moves on to the next file.
                                if (res.StatusCode == HttpStatusCode.OK)
                                {
                                    uploadedFileCount++;
                                    uploadArgs.CurrentFileProgres = 100;
                                    curFile.FileStatusMode = FileStatus.Succeeded;
                                    // Forces the overall bar to 100 only on the task's last file,
                                    // where integer truncation could leave it short.
                                    if (currentFileIndex + 1 == formFiles.TotalFileCount)
                                    {
                                        uploadArgs.TotalFileProgres = 100;
                                    }
                                    OnFileUploadSucceeded(uploadArgs);
                                }
                                else
                                {
                                    uploadArgs.ErrorMessage = res.StatusDescription;
                                    curFile.FileStatusMode = FileStatus.Failed;
                                    OnFileUploadFailed(uploadArgs);
                                }
                            }
                        }

                        req.Abort();
                        req = null;

                        // A request stream cut short by a cancel may close without an error; the
                        // cancel is then reported here, as that error would have reported it.
                        if (IsCancel && curFile.FileStatusMode == FileStatus.Uploading)
                        {
                            throw new OperationCanceledException();
                        }
                    }
                    else
                    {
                        // Stops at the first unresolved conflict. Finished is then not raised,
                        // since not every file was handled.
                        OnFileUploadConflicted(uploadArgs);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error before the current file's args exist, such as reading the length of a
                // deleted file, is reported with args that name the file and no size.
                if (uploadArgs == null)
                {
                    uploadArgs = new FileUploadArgs(formFiles.TaskId, currentFileIndex, curFile != null ? curFile.SavedFileName : null, 0,
                        formFiles.TotalFileSize, formFiles.TotalFileCount);
                }

                // Marks the current file UploadCancel and raises the cancel event with a fixed
                // message.
                if (IsCancel)
                {
                    Logger.Logger.GetLogger(this).Debug("用户已取消导入文件", ex);
                    uploadArgs.ErrorMessage = "用户已取消导入文件";
                    if (curFile != null)
                    {
                        curFile.FileStatusMode = FileStatus.UploadCancel;
                    }

                    OnFileUploadCancel(uploadArgs);
                }
                else
                {
                    // Any other exception is logged, and its message is passed with the Failed
                    // event for the current file.
                    Logger.Logger.GetLogger(this).Error("FileUploadExecutor", ex);
                    uploadArgs.ErrorMessage = ex.Message;
                    if (curFile != null)
                    {
                        curFile.FileStatusMode = FileStatus.Failed;
                    }

                    OnFileUploadFailed(uploadArgs);
                }
            }

            // Raised after a full batch, where every file succeeded or was skipped, or after any
            // cancel. A failed file or a pending conflict leaves it unraised.
            if (uploadedFileCount == formFiles.Files.Count || IsCancel)
            {
                OnFileUploadFinished(new EventArgs());
            }
        }

        /// <summary>
        /// Sends an open-ended Range such as bytes=400- so the server treats the body as starting
        /// at curPos.
        /// </summary>
        private void setRange(HttpWebRequest req, long curPos)
        {
            setHeaderValue(req, "Range", "bytes=" + curPos + "-");
        }

        private void setHeaderValue(HttpWebRequest req, string name, string value)
        {
            // Range is a restricted header that HttpWebRequest's header collection will not accept
            // directly. The value is therefore written into the non-public InnerCollection by
            // reflection, and if that property is not found, no header is added.
            var property = typeof (WebHeaderCollection).GetProperty("InnerCollection",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (property != null)
            {
                NameValueCollection collection = property.GetValue(req.Headers, null) as NameValueCollection;
                collection[name] = value;
            }
        }

        #region mobile file
        /// <summary>
        /// Shape of the folder listing: a "files" array that stays an empty list when the key is
        /// absent.
        /// </summary>
        private class MobileFileJson
        {
            [JsonProperty("files")]
            public List<MobileFile> FileList { set; get; }

            public MobileFileJson()
            {
                FileList = new List<MobileFile>();
            }
        }

        /// <summary>
        /// One listing entry; Action reads only FileName and FileSize.
        /// </summary>
        private class MobileFile
        {
            [JsonProperty("thumbsPath")]
            public string ThumbsPath { set; get; }

            [JsonProperty("suffix")]
            public string Suffix { set; get; }

            [JsonProperty("mimetype")]
            public string Mimetype { set; get; }

            [JsonProperty("filePath")]
            public string FilePath { set; get; }

            [JsonProperty("fileName")]
            public string FileName { set; get; }

            [JsonProperty("fileSize")]
            public long FileSize { set; get; }

            [JsonProperty("canRead")]
            public bool CanRead { set; get; }

            [JsonProperty("canWrite")]
            public bool CanWrite { set; get; }

            [JsonProperty("isDir")]
            public bool IsDir { set; get; }
        }

        // 获取指定目录下手机上的文件列表
        private List<MobileFile> getFilesListFromMobile(Uri destDirUri, out string error)
        {
            // Stays empty when the body is empty or its "files" value is null.
            List<MobileFile> mobileFileList = new List<MobileFile>();

            HttpWebRequest request = null;
            error = null;
            try
            {
                string path = destDirUri.LocalPath.Remove(0, "/file".Length);

                string uri = "http://" + destDirUri.Authority + "/folder" + path;
                string fileListStr = string.Empty;

                request = WebRequest.Create(uri) as HttpWebRequest;

                request.Method = WebRequestMethods.Http.Get;
                request.Timeout = 20000;//这里的单位是ms,所以20秒的超时,因为得把文件名都给取到,所以可能有点耗时
                request.ReadWriteTimeout = 20000;

                request.Headers.Set("Pragma", "no-cache");

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (System.IO.Stream stream = response.GetResponseStream())
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(stream, Encoding.UTF8))
                        {
                            fileListStr = sr.ReadToEnd();
                            var mobileFileJson = JsonConvert.DeserializeObject<MobileFileJson>(fileListStr);
                            if (mobileFileJson != null && mobileFileJson.FileList != null)
                            {
                                mobileFileList = mobileFileJson.FileList;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = "获取手机文件列表出错（导入相关）,ex=" + ex;
                // A timeout, a bad response or malformed JSON yields an empty list plus an error
                // string instead of an exception.
                mobileFileList = new List<MobileFile>();
            }
            finally
            {
                if (request != null)
                {
                    // Runs on both the success and error paths.
                    request.Abort();
                    request = null;
                }
            }

            return mobileFileList;
        }
        #endregion

        #region private method
        /// <summary>
        /// Each raiser calls its subscribers synchronously on the thread running Action, so a slow
        /// handler stalls the upload loop.
        /// </summary>
        private void OnFileUploadProgress(FileUploadArgs args)
        {
            if (FileUploadProgress != null)
                FileUploadProgress(this, args);
        }

        private void OnFileUploadFailed(FileUploadArgs args)
        {
            if (FileUploadFailed != null)
                FileUploadFailed(this, args);

        }

        private void OnFileUploadSucceeded(FileUploadArgs args)
        {
            if (FileUploadSucceeded != null)
                FileUploadSucceeded(this, args);
        }

        private void OnFileUploadCancel(FileUploadArgs args)
        {
            if (FileUploadCancel != null)
                FileUploadCancel(this, args);
        }

        protected void OnFileUploadConflicted(FileUploadArgs e)
        {
            if (FileUploadConflicted != null)
            {
                FileUploadConflicted(this, e);
            }
        }

        protected void OnFileUploadFinished(EventArgs e)
        {
            if (FileUploadFinished != null)
                FileUploadFinished(this, e);
        }
        #endregion
    }
}
