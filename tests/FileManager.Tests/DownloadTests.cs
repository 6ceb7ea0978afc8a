using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using TaskManagerUtils;
using Xunit;

namespace FileManager.Tests
{
    public class DownloadTests : IDisposable
    {
        private readonly Phone mPhone = new Phone();
        private readonly FileDownload mDownload = new FileDownload();

        public void Dispose()
        {
            mDownload.CancelAllTask();
            mPhone.Dispose();
        }

        [Fact]
        public void AddTaskDownloadsFilesAndReportsAFailure()
        {
            byte[] a = File.ReadAllBytes(Phone.MakeFile(mPhone.Root, "a.bin", 100000));
            byte[] b = File.ReadAllBytes(Phone.MakeFile(mPhone.Root, "sub/b.txt", 10));
            string folder = Path.Combine(mPhone.Pc, "dl");
            // A relative folder lies beside the application's base directory, as FileIsExists finds it.
            string relative = "dl-" + Guid.NewGuid().ToString("N");
            // The events arrive on another thread, so they are collected in concurrent collections
            // that the test can wait on or read afterwards.
            var ended = new BlockingCollection<string>();
            var calledBack = new ConcurrentDictionary<string, bool>();
            int downloading = 0;
            mDownload.DownloadSucceeded += (s, e) => ended.Add("ok " + e.Task.FileName);
            mDownload.DownloadFailed += (s, e) => ended.Add("failed " + e.Task.FileName + ": " + e.Task.ErrorMessage);
            mDownload.Downloading += (s, e) => Interlocked.Increment(ref downloading);
            foreach (var task in new[] { new NewTask(Url("a.bin"), folder, "a.bin"), new NewTask(Url("sub/b.txt"), relative, "b.txt"), new NewTask(Url("none.bin"), folder, "none.bin") })
            {
                task.CallBackTask = t => calledBack[t.FileName] = true;
                mDownload.AddTask(task);
            }

            try
            {
                // Three ends are awaited, each for up to 20 s, and then sorted, so "failed …"
                // comes before "ok a.bin" and "ok b.txt" whatever order they finished in. A
                // missing end shows up as "timeout" and fails the checks below.
                var seen = Enumerable.Range(0, 3).Select(_ => ended.TryTake(out string end, 20000) ? end : "timeout").OrderBy(e => e).ToArray();
                Assert.StartsWith("failed none.bin: ", seen[0]);
                Assert.Contains("404", seen[0]);
                Assert.Equal(new[] { "ok a.bin", "ok b.txt" }, seen.Skip(1));
                Assert.Equal(a, File.ReadAllBytes(Path.Combine(folder, "a.bin")));
                // Given with a trailing separator, the relative folder must still resolve to the
                // place where the download saved b.txt.
                Assert.True(FileDownload.FileIsExists(relative + "/", "b.txt", Md5(b)));
                Assert.True(downloading > 0);
                // Every task, the failed one included, must have had its callback called.
                Assert.Equal(new[] { "a.bin", "b.txt", "none.bin" }, calledBack.Keys.OrderBy(k => k));
            }
            finally
            {
                // The relative folder lies outside the temporary folders that Phone deletes, so
                // the test removes it here itself, resolving it the same way.
                string resolved = Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName, relative);
                if (Directory.Exists(resolved))
                {
                    Directory.Delete(resolved, true);
                }
            }
        }

        [Fact]
        public void CancelAllTaskDropsTheQueuedAndTheRunningDownloads()
        {
            // At 20,000,000 bytes the download is still running when the first progress event
            // cancels everything.
            Phone.MakeFile(mPhone.Root, "big.bin", 20000000);
            Phone.MakeFile(mPhone.Root, "small.txt", 10);
            var cancelled = new ManualResetEventSlim();
            int ended = 0;
            mDownload.DownloadCancel += (s, e) => cancelled.Set();
            mDownload.DownloadSucceeded += (s, e) => ended++;
            mDownload.DownloadFailed += (s, e) => ended++;
            mDownload.Downloading += (s, e) =>
            {
                // Only the first progress event cancels, because the ones that follow would call
                // CancelAllTask again.
                if (!cancelled.IsSet)
                {
                    mDownload.CancelAllTask();
                }
            };
            mDownload.AddTask(new NewTask(Url("big.bin"), mPhone.Pc, "big.bin"));
            mDownload.AddTask(new NewTask(Url("small.txt"), mPhone.Pc, "small.txt"));

            Assert.True(cancelled.Wait(20000));
            // The pause gives a late success or failure, or a start of small.txt, time to show up.
            Thread.Sleep(1500);
            Assert.Equal(0, ended);
            // The partial file is kept, holding at least one byte and fewer than all of them.
            Assert.InRange(new FileInfo(Path.Combine(mPhone.Pc, "big.bin")).Length, 1, 20000000 - 1);
            Assert.False(File.Exists(Path.Combine(mPhone.Pc, "small.txt")));
        }

        [Fact]
        public void FileIsExistsChecksPresenceAndWithAnMd5TheContent()
        {
            string md5 = Md5(File.ReadAllBytes(Phone.MakeFile(mPhone.Pc, "f.bin", 1000)));

            Assert.True(FileDownload.FileIsExists(mPhone.Pc, "f.bin"));
            Assert.False(FileDownload.FileIsExists(mPhone.Pc, "none.bin"));
            Assert.True(FileDownload.FileIsExists(mPhone.Pc, "f.bin", md5));
            // The MD5 of one zero byte belongs to other content, so a file that is present but has
            // different content must give false.
            Assert.False(FileDownload.FileIsExists(mPhone.Pc, "f.bin", Md5(new byte[1])));
            Assert.False(FileDownload.FileIsExists(mPhone.Pc, "none.bin", md5));
        }

        private string Url(string name)
        {
            return "http://127.0.0.1:" + mPhone.Port + "/file/" + name;
        }

        private static string Md5(byte[] bytes)
        {
            // Lower-case hex, matching the format of MD5Helper.
            return Convert.ToHexStringLower(MD5.HashData(bytes));
        }
    }
}
