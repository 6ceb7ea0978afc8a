/*
 * MD5 of a file's content, as FileDownload.FileIsExists compares it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Tools
{
    public static class MD5Helper
    {
        /// <summary>
        /// The file's MD5 as lower-case hex, or null when the file can't be read.
        /// </summary>
        public static string GetMd5OfFile(string path)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
