/*
 * Gives each test its own PhoneServer on a free loopback port, with two new temporary folders:
 * Root, served as the phone's storage, and Pc, for local files. Restart makes a new server on the
 * same port and root. A test can therefore stop the phone partway through a transfer and bring it
 * back with the bytes already written. Dispose stops the current server and deletes both folders.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FileManager.Tests
{
    /// <summary>
    /// The phone's stand-in on a free port over a temporary folder, and a temporary PC folder.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public readonly string Root = NewFolder();
        public readonly string Pc = NewFolder();
        public readonly int Port;
        public PhoneServer Server;

        public Phone()
        {
            // Port 0 lets the system choose a free port. The probe is stopped at once so that
            // PhoneServer can listen on that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Restart();
        }

        public void Restart()
        {
            Server = new PhoneServer(Root, Port);
            Server.Start();
        }

        public Uri Dir(string dir)
        {
            return new Uri("http://127.0.0.1:" + Port + "/file/" + dir);
        }

        /// <summary>Writes a file of random bytes under the given folder and returns its path.</summary>
        public static string MakeFile(string folder, string name, int size)
        {
            var bytes = new byte[size];
            // Seeding with the size means the same size always gives the same bytes.
            new Random(size).NextBytes(bytes);
            string path = Path.Combine(folder, name);
            // Creating the directory lets names with subfolders, such as "sub/b.xls", be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public void Dispose()
        {
            // Only the latest server is stopped, because Restart replaces Server.
            Server.Stop();
            Directory.Delete(Root, true);
            Directory.Delete(Pc, true);
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fm-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
