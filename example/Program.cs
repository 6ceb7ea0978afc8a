// Uploads a folder to the phone (or its stand-in) with FileUploadManager, printing each callback,
// then downloads one uploaded file back with FileDownload and checks it with FileIsExists and MD5.
// Run: dotnet run --project example -- <folder> <port>
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FileManager;
using TaskManagerUtils;
using Tools;

// The folder is made absolute so that the file picked below has a full path to hash.
string folder = Path.GetFullPath(args[0]);
string phone = "http://127.0.0.1:" + args[1] + "/file/example";

var uploaded = new ManualResetEventSlim();
var manager = new FileUploadManager();
var task = new FolderTask("upload", new Uri(phone), folder) { DefaultFileConflictOperateMode = FileConflictOperate.Overlay };
task.CallBack = (status, e) =>
{
    Console.WriteLine("upload " + status + (e == null ? "" : ": " + e.CurrentFileName + " " + e.CurrentFileProgres + "% of file, " + e.TotalFileProgres + "% of all " + e.ErrorMessage));
    // Failed also releases the wait, so a failed upload still lets the program go on to the
    // download step.
    if (status == FileUploadTask.TaskStatus.UploadFinished || status == FileUploadTask.TaskStatus.Failed)
    {
        uploaded.Set();
    }
};
manager.Start();
manager.Add(task);
uploaded.Wait();
manager.Stop();

// Hidden files are passed over because the folder upload leaves them out, as UploadTests expects,
// so the chosen file is one that was sent. First throws when the folder holds no such file.
string file = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).First(f => (File.GetAttributes(f) & FileAttributes.Hidden) == 0);
string name = Path.GetFileName(file);
string saveFolder = Path.Combine(Path.GetTempPath(), "example-download");
var downloaded = new ManualResetEventSlim();
var download = new FileDownload();
// Only the file name is appended, because the folder upload puts files from subfolders directly
// into the phone folder, as UploadTests checks.
download.AddTask(new NewTask(phone + "/" + Uri.EscapeDataString(name), saveFolder, name)
{
    CallBackTask = t =>
    {
        Console.WriteLine("download " + t.FileName + " " + t.Status + " " + t.Progress + "% " + t.ErrorMessage);
        if (t.Status == DownloadStatus.Succeeded || t.Status == DownloadStatus.Failed)
        {
            downloaded.Set();
        }
    }
});
// There is no timeout, so this waits for as long as no Succeeded or Failed callback arrives.
downloaded.Wait();

// The MD5 of the local source is the reference. FileIsExists returns true only when the downloaded
// copy has the same content.
string md5 = MD5Helper.GetMd5OfFile(file);
Console.WriteLine("FileIsExists(" + Path.Combine(saveFolder, name) + ", md5 " + md5 + "): " + FileDownload.FileIsExists(saveFolder, name, md5));
