/*
 * The project's own log helper: GetLogger names the caller's type, and each call writes one line
 * (level, that type name, the message and the exception if any) to standard error.
 */
using System;

namespace Logger
{
    public class Logger
    {
        private readonly string mName;

        private Logger(string name)
        {
            mName = name;
        }

        public static Logger GetLogger(object owner)
        {
            return new Logger(owner.GetType().Name);
        }

        public void Info(string msg)
        {
            Write("INFO", msg, null);
        }

        public void Debug(string msg, Exception ex)
        {
            Write("DEBUG", msg, ex);
        }

        public void Error(string msg, Exception ex = null)
        {
            Write("ERROR", msg, ex);
        }

        private void Write(string level, string msg, Exception ex)
        {
            Console.Error.WriteLine(level + " " + mName + " " + msg + (ex == null ? "" : " " + ex));
        }
    }
}
