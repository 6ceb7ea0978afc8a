/*
 * Per-file upload states, and the four ways a clash with a phone file is handled.
 */
namespace FileManager
{
    public enum FileStatus
    {
        Init,
        Uploading,
        Failed,
        Succeeded,
        UploadCancel,
        FileConflict,
        Skip,
        Retry
    }

    public enum FileConflictOperate
    {
        Ask,
        Overlay,
        Rename,
        Skip
    }
}
