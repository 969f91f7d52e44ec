using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// 日志
    /// </summary>
    public static class LoggerHelper
    {
        /// <summary>
        /// PayLog(string name, string message)
        /// Appends the time and the message as one line to Logs/{name}_yyyyMMdd.log beside the running program.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="message"></param>
        public static void PayLog(string name, string message)
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(folder);
            var now = DateTime.Now;
            File.AppendAllText(Path.Combine(folder, name + "_" + now.ToString("yyyyMMdd") + ".log"), now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }
    }
}
