/*
 * STAND-IN for the phone's HTTP file server, which these machines lack: it serves a folder of this
 * machine on 127.0.0.1:<port>, with the requests that the library sends to the phone.
 *   GET  /folder/<dir>       {"files":[{"fileName":..., "fileSize":...}]}, empty for a missing folder
 *   POST /file/<dir>/<name>  writes the body as it arrives, from N when "Range: bytes=N-" is sent
 *   GET  /file/<dir>/<name>  the file's bytes, 404 when it is not there
 * Run: dotnet run --project stubs/PhoneServer -- <folder> <port>
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

public class PhoneServer
{
    private readonly string mRoot;
    private readonly HttpListener mListener = new HttpListener();

    public PhoneServer(string root, int port)
    {
        mRoot = Path.GetFullPath(root);
        mListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public static void Main(string[] args)
    {
        var server = new PhoneServer(args[0], int.Parse(args[1]));
        server.Start();
        Console.WriteLine("Phone stand-in serving " + server.mRoot + " on http://127.0.0.1:" + args[1] + "/");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    public void Start()
    {
        mListener.Start();
        Task.Run(async () =>
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await mListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    /// <summary>Stops at once: uploads under way are broken off, keeping the bytes that arrived.</summary>
    public void Stop()
    {
        mListener.Abort();
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest req = context.Request;
        HttpListenerResponse res = context.Response;
        try
        {
            // "/file/<dir>/<name>" gives kind "file" and the path <root>/<dir>/<name>.
            string[] parts = req.Url.AbsolutePath.TrimStart('/').Split('/', 2);
            string kind = parts[0];
            string path = Path.Combine(mRoot, parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "");
            if (kind == "folder" && req.HttpMethod == "GET")
            {
                var files = Directory.Exists(path)
                    ? new DirectoryInfo(path).GetFileSystemInfos().Select(f => new { fileName = f.Name, fileSize = f is FileInfo file ? file.Length : 0 }).ToArray()
                    : new object[0];
                Send(res, 200, JsonSerializer.SerializeToUtf8Bytes(new { files }));
            }
            else if (parts.Length > 1 && kind == "file" && req.HttpMethod == "POST")
            {
                string range = req.Headers["Range"];
                long offset = range != null && range.StartsWith("bytes=") ? long.Parse(range.Substring(6).TrimEnd('-')) : 0;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fs.SetLength(offset);
                    fs.Seek(offset, SeekOrigin.Begin);
                    req.InputStream.CopyTo(fs, 8192);
                }
                Send(res, 200, new byte[0]);
            }
            else if (parts.Length > 1 && kind == "file" && req.HttpMethod == "GET")
            {
                Send(res, File.Exists(path) ? 200 : 404, File.Exists(path) ? File.ReadAllBytes(path) : new byte[0]);
            }
            else
            {
                Send(res, 404, new byte[0]);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("PhoneServer: " + req.HttpMethod + " " + req.Url + ": " + ex.Message);
            res.Abort();
        }
    }

    private static void Send(HttpListenerResponse res, int status, byte[] body)
    {
        res.StatusCode = status;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body, 0, body.Length);
        res.Close();
    }
}
