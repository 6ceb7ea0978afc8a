/*
 * Contract for an uploader whose Action sends a file batch to a base URI and reports progress,
 * success, failure, cancel and conflict through events.
 */
using System;

namespace FileManager
{
    public interface IFileUploadExecutor
    {
        event EventHandler<FileUploadArgs> FileUploadProgress;
        event EventHandler<FileUploadArgs> FileUploadFailed;
        event EventHandler<FileUploadArgs> FileUploadSucceeded;
        event EventHandler<FileUploadArgs> FileUploadCancel;
        event EventHandler<FileUploadArgs> FileUploadConflicted;

        bool IsCancel { set; get; }

        void Action(Uri baseUri, FormFiles formFiles);
    }
}
