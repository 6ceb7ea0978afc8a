using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Status = FileManager.FileUploadTask.TaskStatus;

namespace FileManager.Tests
{
    public class UploadTests : IDisposable
    {
        private readonly Phone mPhone = new Phone();
        private readonly FileUploadManager mManager = new FileUploadManager();

        public UploadTests()
        {
            mManager.Start();
        }

        public void Dispose()
        {
            mManager.Stop();
            mPhone.Dispose();
        }

        [Fact]
        public void UploadsOneFile()
        {
            string path = Phone.MakeFile(mPhone.Pc, "a.txt", 20000);
            var task = new FileTask("t", mPhone.Dir("docs"), path);
            var seen = Watch(task);
            mManager.Add(task);

            // Distinct collapses repeated statuses, so the check covers only the first-seen order:
            // Uploading, then Succeeded, then UploadFinished.
            Assert.Equal(new[] { Status.Uploading, Status.Succeeded, Status.UploadFinished }, Until(seen, Status.UploadFinished).Distinct());
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(OnPhone("a.txt")));
        }

        [Theory]
        [InlineData(false, new[] { "a.txt", "b.xls", "c.XLSX", "d.xlsx.bak" })]
        [InlineData(true, new[] { "b.xls", "c.XLSX" })]
        public void UploadsTheFilesOfAFolderTreeThatPassTheFilters(bool filtered, string[] sent)
        {
            Phone.MakeFile(mPhone.Pc, "a.txt", 10);
            Phone.MakeFile(mPhone.Pc, "sub/b.xls", 20);
            Phone.MakeFile(mPhone.Pc, "sub/deeper/c.XLSX", 30);
            Phone.MakeFile(mPhone.Pc, "sub/d.xlsx.bak", 40);
            // The dot-named file is hidden, so it is expected in neither list even though it
            // matches the filter.
            Phone.MakeFile(mPhone.Pc, ".hidden.xls", 50);
            // For the filtered list to hold, the patterns must match the extension at the end of
            // the name whatever its case: c.XLSX is sent and d.xlsx.bak is not.
            var task = filtered
                ? new FolderTask("t", mPhone.Dir("docs"), mPhone.Pc, new List<string> { @"\.xls", @"\.xlsx" })
                : new FolderTask("t", mPhone.Dir("docs"), mPhone.Pc);
            var seen = Watch(task);
            mManager.Add(task);
            Until(seen, Status.UploadFinished);

            // The files from sub and sub/deeper are expected directly in docs, because PhoneFiles
            // lists only that folder.
            Assert.Equal(sent, PhoneFiles());
            foreach (string local in Directory.GetFiles(mPhone.Pc, "*", SearchOption.AllDirectories).Where(f => sent.Contains(Path.GetFileName(f))))
            {
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(OnPhone(Path.GetFileName(local))));
            }
        }

        [Theory]
        [InlineData(FileConflictOperate.Overlay, "a.txt")]
        [InlineData(FileConflictOperate.Rename, "a(2).txt")]
        [InlineData(FileConflictOperate.Skip, null)]
        public void AsksOnANameClashAndSettlesItAsTold(FileConflictOperate mode, string savedAs)
        {
            byte[] old = File.ReadAllBytes(Phone.MakeFile(Path.Combine(mPhone.Root, "docs"), "a.txt", 100));
            // Because a(1).txt is already taken on the phone, Rename has to go on to a(2).txt.
            Phone.MakeFile(Path.Combine(mPhone.Root, "docs"), "a(1).txt", 50);
            string path = Phone.MakeFile(mPhone.Pc, "a.txt", 200);
            var task = new FileTask("t", mPhone.Dir("docs"), path);
            var seen = Watch(task);
            mManager.Add(task);

            Until(seen, Status.FileConflict);
            // While the clash waits for an answer, the phone's file must still hold the old bytes.
            Assert.Equal(old, File.ReadAllBytes(OnPhone("a.txt")));

            mManager.SolveFileConflict("t", mode, false);
            Until(seen, Status.UploadFinished);
            if (savedAs != null)
            {
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(OnPhone(savedAs)));
            }
            // With Rename or Skip, the phone's a.txt must keep its old content.
            if (mode != FileConflictOperate.Overlay)
            {
                Assert.Equal(old, File.ReadAllBytes(OnPhone("a.txt")));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SettlesOneClashOrAllClashesOfAFolder(bool isAllUse)
        {
            Phone.MakeFile(Path.Combine(mPhone.Root, "docs"), "x.txt", 10);
            Phone.MakeFile(Path.Combine(mPhone.Root, "docs"), "y.txt", 20);
            foreach (var file in new[] { "x.txt", "y.txt", "z.txt" })
            {
                // The size is the code of the first letter, so x.txt gets 120 bytes, y.txt 121 and
                // z.txt 122. Each of these differs from the 10 and 20 bytes already on the phone.
                Phone.MakeFile(mPhone.Pc, file, file[0]);
            }
            var task = new FolderTask("t", mPhone.Dir("docs"), mPhone.Pc);
            var seen = Watch(task);
            mManager.Add(task);
            Until(seen, Status.FileConflict);

            // With isAllUse the single answer settles both x.txt and y.txt. Without it, y.txt
            // raises its own clash.
            mManager.SolveFileConflict("t", FileConflictOperate.Overlay, isAllUse);
            if (!isAllUse)
            {
                // Only the first clash was settled, so the second one asks again.
                Until(seen, Status.FileConflict);
                mManager.SolveFileConflict("t", FileConflictOperate.Overlay, false);
            }

            Assert.DoesNotContain(Status.FileConflict, Until(seen, Status.UploadFinished));
            foreach (var file in new[] { "x.txt", "y.txt", "z.txt" })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(mPhone.Pc, file)), File.ReadAllBytes(OnPhone(file)));
            }
        }

        [Fact]
        public void RetryGoesOnFromTheBytesAlreadyOnThePhone()
        {
            // At 8,000,000 bytes the upload is still running when the phone is stopped.
            string path = Phone.MakeFile(mPhone.Pc, "big.bin", 8000000);
            var task = new FileTask("t", mPhone.Dir("docs"), path);
            var seen = BreakAtFirstProgress(task);
            mManager.Add(task);
            Until(seen, Status.Failed);
            Assert.InRange(new FileInfo(OnPhone("big.bin")).Length, 1, 8000000 - 1);

            mPhone.Restart();
            mManager.Retry("t");
            Until(seen, Status.UploadFinished);

            // Had the rest been written from offset zero, the phone's file would differ.
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(OnPhone("big.bin")));
        }

        [Fact]
        public void ResumeSendsTheFilesNotSentYet()
        {
            foreach (var file in new[] { "one.bin", "two.bin", "three.bin" })
            {
                // The sizes come out as 4,000,007, 4,000,007 and 4,000,009 bytes, one for each
                // name's length.
                Phone.MakeFile(mPhone.Pc, file, 4000000 + file.Length);
            }
            var task = new FolderTask("t", mPhone.Dir("docs"), mPhone.Pc);
            var seen = BreakAtFirstProgress(task);
            mManager.Add(task);
            Until(seen, Status.Failed);
            // Exactly one file, the broken one, reached the phone before it stopped.
            string broken = Assert.Single(PhoneFiles());
            long brokenSize = new FileInfo(OnPhone(broken)).Length;

            mPhone.Restart();
            mManager.Resume("t");
            Until(seen, Status.UploadFinished);

            Assert.Equal(3, PhoneFiles().Length);
            // Resume must leave the broken file as it is and send only the two files that had not
            // been sent.
            Assert.Equal(brokenSize, new FileInfo(OnPhone(broken)).Length);
            foreach (string file in PhoneFiles().Where(f => f != broken))
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(mPhone.Pc, file)), File.ReadAllBytes(OnPhone(file)));
            }
        }

        [Fact]
        public void RemoveCancelsARunningTask()
        {
            Phone.MakeFile(mPhone.Pc, "one.bin", 8000000);
            Phone.MakeFile(mPhone.Pc, "two.bin", 8000001);
            var task = new FolderTask("t", mPhone.Dir("docs"), mPhone.Pc);
            // Null means Remove has not been called yet. This makes Remove run once, from within
            // the first Uploading callback.
            bool? removed = null;
            var seen = Watch(task, status =>
            {
                if (status == Status.Uploading && removed == null)
                {
                    removed = mManager.Remove("t");
                }
            });
            mManager.Add(task);

            Assert.Contains(Status.UploadCancel, Until(seen, Status.UploadFinished));
            Assert.True(removed);
            string sent = Assert.Single(PhoneFiles());
            // Both files hold at least 8,000,000 bytes, so a smaller file on the phone shows that
            // the running upload was broken off.
            Assert.True(new FileInfo(OnPhone(sent)).Length < 8000000);
        }

        [Fact]
        public void RemoveDropsATaskNotStartedYet()
        {
            var manager = new FileUploadManager();
            // The task is added before Start, so no worker has taken it when Remove is called.
            manager.Add(new FileTask("t", mPhone.Dir("docs"), Phone.MakeFile(mPhone.Pc, "a.txt", 10)));

            Assert.True(manager.Remove("t"));
            manager.Start();
            // The pause gives the started worker time to pick up any task that was left.
            Thread.Sleep(1500);
            manager.Stop();
            Assert.Empty(PhoneFiles());
        }

        [Fact]
        public void StopEndsTheWorkerAndDropsTheTasks()
        {
            var first = new FileTask("first", mPhone.Dir("docs"), Phone.MakeFile(mPhone.Pc, "a.txt", 10));
            var seen = Watch(first);
            mManager.Add(first);
            Until(seen, Status.UploadFinished);

            mManager.Add(new FileTask("second", mPhone.Dir("docs"), Phone.MakeFile(mPhone.Pc, "b.txt", 10)));
            // Stop comes right after Add, and the second task must not be uploaded even 2.5 s
            // later.
            mManager.Stop();
            Thread.Sleep(2500);
            Assert.Equal(new[] { "a.txt" }, PhoneFiles());

            // Started again, the manager no longer holds the dropped task.
            mManager.Start();
            Thread.Sleep(1500);
            Assert.Equal(new[] { "a.txt" }, PhoneFiles());
        }

        [Fact]
        public void ReportsAnErrorAgainstTheFileThatRaisedIt()
        {
            string present = Phone.MakeFile(mPhone.Pc, "a.txt", 10);
            string missing = Path.Combine(mPhone.Pc, "b.txt");

            // The missing file has to fail under its own name. Put after a file that succeeds, the
            // failure must not be reported against that earlier file.
            Assert.Equal(new[] { "Failed b.txt" }, Act(missing));
            Assert.Equal(new[] { "Succeeded a.txt", "Failed b.txt" }, Act(present, missing));
        }

        [Fact]
        public void FailsAFileDeletedFromThePcBeforeItsTurn()
        {
            Phone.MakeFile(Path.Combine(mPhone.Root, "docs"), "x.txt", 10);
            Phone.MakeFile(mPhone.Pc, "x.txt", 20);
            string gone = Phone.MakeFile(mPhone.Pc, "y.txt", 30);
            var task = new FolderTask("t", mPhone.Dir("docs"), mPhone.Pc);
            var seen = Watch(task);
            mManager.Add(task);
            Until(seen, Status.FileConflict);

            File.Delete(gone);
            mManager.SolveFileConflict("t", FileConflictOperate.Overlay, false);
            Until(seen, Status.Failed);
            Assert.Equal(new[] { "x.txt" }, PhoneFiles());
            Assert.False(File.Exists(gone));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{\"files\":null}")]
        public void SendsEveryFileAsNewWhenTheListingHoldsNoFiles(string listing)
        {
            mPhone.Server.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + mPhone.Port + "/");
            listener.Start();
            Task.Run(() =>
            {
                for (int request = 0; request < 2; request++)
                {
                    HttpListenerContext context = listener.GetContext();
                    // The request body is read in full before the answer is sent.
                    context.Request.InputStream.CopyTo(Stream.Null);
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.HttpMethod == "GET" ? listing : "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            Assert.Equal(new[] { "Succeeded a.txt" }, Act(Phone.MakeFile(mPhone.Pc, "a.txt", 10)));
            listener.Close();
        }

        [Fact]
        public void StopAndStartAtOnceLeaveOneWorker()
        {
            // Stopping and then starting again at once must leave just one worker taking tasks.
            mManager.Stop();
            mManager.Start();
            var order = new BlockingCollection<string>();
            var first = new FileTask("first", mPhone.Dir("docs"), Phone.MakeFile(mPhone.Pc, "a.txt", 10));
            var second = new FileTask("second", mPhone.Dir("docs"), Phone.MakeFile(mPhone.Pc, "b.txt", 10));
            first.CallBack = (status, e) =>
            {
                // Holds the worker, so that a second worker would take the second task meanwhile.
                if (status == Status.Uploading)
                {
                    Thread.Sleep(2500);
                }
                order.Add("first " + status);
            };
            second.CallBack = (status, e) => order.Add("second " + status);
            mManager.Add(first);
            mManager.Add(second);

            var got = new List<string>();
            string item;
            // Statuses are collected until the second task finishes or 20 s pass without a new
            // one.
            while (!got.Contains("second UploadFinished") && order.TryTake(out item, 20000))
            {
                got.Add(item);
            }
            // One worker finishes the first task before it takes the second.
            Assert.Equal("first UploadFinished", got.TakeWhile(s => s.StartsWith("first")).LastOrDefault());
        }

        private string OnPhone(string name)
        {
            return Path.Combine(mPhone.Root, "docs", name);
        }

        private string[] PhoneFiles()
        {
            string docs = Path.Combine(mPhone.Root, "docs");
            // A missing docs folder gives an empty array. Names are sorted ordinally so that tests
            // can compare exact arrays.
            return Directory.Exists(docs) ? Directory.GetFiles(docs).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
        }

        /// <summary>Runs an executor alone over the given PC files and names each file's outcome.</summary>
        private List<string> Act(params string[] paths)
        {
            // Only existing files are summed, because FileInfo.Length throws for a missing file.
            var files = new FormFiles("t") { TotalFileCount = paths.Length, TotalFileSize = paths.Where(File.Exists).Sum(p => new FileInfo(p).Length) };
            // Each FormFile gets "/" plus the bare name, even for a file that is missing on the
            // PC.
            files.Files.AddRange(paths.Select(p => new FormFile("/" + Path.GetFileName(p), new FileInfo(p))));
            var executor = new FileUploadExecutor();
            var seen = new List<string>();
            executor.FileUploadSucceeded += (s, e) => seen.Add("Succeeded " + e.CurrentFileName);
            executor.FileUploadFailed += (s, e) => seen.Add("Failed " + e.CurrentFileName);
            executor.Action(mPhone.Dir("docs"), files);
            return seen;
        }

        private static BlockingCollection<Status> Watch(FileUploadTask task, Action<Status> onEach = null)
        {
            var seen = new BlockingCollection<Status>();
            // This replaces any earlier callback. onEach runs after the status is recorded, on the
            // thread that calls back.
            task.CallBack = (status, e) =>
            {
                seen.Add(status);
                onEach?.Invoke(status);
            };
            return seen;
        }

        /// <summary>Stops the phone at the task's first progress, once some bytes have reached it.</summary>
        private BlockingCollection<Status> BreakAtFirstProgress(FileUploadTask task)
        {
            bool broken = false;
            return Watch(task, status =>
            {
                if (status == Status.Uploading && !broken)
                {
                    broken = true;
                    // The wait lasts up to 10 s for a file with bytes on the phone, so the break
                    // leaves a partial file rather than none. It runs inside the callback, holding
                    // up the task meanwhile.
                    SpinWait.SpinUntil(() => PhoneFiles().Any(f => new FileInfo(OnPhone(f)).Length > 0), 10000);
                    mPhone.Server.Stop();
                }
            });
        }

        /// <summary>The statuses called back up to and including the awaited one.</summary>
        private static List<Status> Until(BlockingCollection<Status> seen, Status awaited)
        {
            var got = new List<Status>();
            Status status;
            // Each wait allows 20 s from the previous status, not 20 s in all.
            while (seen.TryTake(out status, 20000))
            {
                got.Add(status);
                if (status == awaited)
                {
                    return got;
                }
            }
            throw new TimeoutException(awaited + " not called back; seen: " + string.Join(", ", got));
        }
    }
}
