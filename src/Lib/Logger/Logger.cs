using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PelviVan.Base;

namespace PelviVan.Lib.Logger
{
    /// <summary>
    /// Writes one line per entry to PelviVan.log beside the executable and to the console.
    /// </summary>
    public class Logger
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Fixed when the Logger is built: the folder of the running assembly.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetDirectoryName(Common.GetAssemblyPath()), "PelviVan.log");

        public void Log(string message, LogLevel level, Dictionary<string, string> tags = null, Dictionary<string, string> extra = null, bool force = false)
        {
            // force lets an entry through whatever the minimum level is.
            if (level < (Common.Debug ? LogLevel.Verbose : LogLevel.Info) && !force)
            {
                return;
            }

            // Time to the millisecond, level and message; tags and extra follow as JSON objects,
            // each after a space.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
            if (tags != null)
            {
                line += " " + JsonConvert.SerializeObject(tags);
            }
            if (extra != null)
            {
                line += " " + JsonConvert.SerializeObject(extra);
            }

            // The lock keeps lines from several threads whole; a failing file write throws to the
            // caller.
            lock (_lock)
            {
                Console.WriteLine(line);
                File.AppendAllText(_path, line + Environment.NewLine);
            }
        }

        public void FromException(Exception exception, LogLevel level, Dictionary<string, string> tags = null, Dictionary<string, string> extra = null, bool force = false)
        {
            // Copied so the caller's dictionary never gets the stack trace key.
            extra = extra != null ? new Dictionary<string, string>(extra) : new Dictionary<string, string>();
            extra["exception_stacktrace"] = exception.StackTrace;
            Log($"{exception.GetType()}: {exception.Message}", level, tags, extra, force);
        }
    }
}
