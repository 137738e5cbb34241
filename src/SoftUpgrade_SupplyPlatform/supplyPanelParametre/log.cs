/*
 * Keeps a single instance that appends timestamped lines to TotalProcess.log, SendRecInfo.log,
 * ExceptionInfo.log or Info.log in a Log folder under the application base directory. Each public
 * method only picks the file name and passes it to WriteLog, which holds one lock while it writes.
 */
using System;
using System.IO;

namespace supplyPanelParametre
{
    /// <summary>
    /// 日志：每类日志写入程序目录下 Log 文件夹中各自的文件
    /// </summary>
    public class log
    {
        // 单例实例声明
        private static readonly log instance = new log();
        private readonly object locker = new object();
        /// <summary>
        /// The constructor is private, so Instance is the only way to get a logger.
        /// </summary>
        private log()
        {
        }
        public static log Instance
        {
            get { return instance; }
        }

        public void TotalProcessLog(string info)
        {
            WriteLog("TotalProcess", info);
        }

        public void SendRecInfoLog(string info)
        {
            WriteLog("SendRecInfo", info);
        }

        public void ExceptionInfoLog(string info)
        {
            WriteLog("ExceptionInfo", info);
        }

        public void InfoLog(string info)
        {
            WriteLog("Info", info);
        }

        /// <summary>
        /// 追加一行带时间的日志（接收线程也写日志，故加锁）
        /// </summary>
        private void WriteLog(string fileName, string info)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (locker)
            {
                // CreateDirectory does nothing when the folder exists, so the first write creates
                // it.
                Directory.CreateDirectory(dir);
                // Each call opens, appends and closes the file, and the timestamp includes
                // milliseconds.
                File.AppendAllText(Path.Combine(dir, fileName + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff") + " " + info + Environment.NewLine);
            }
        }
    }
}
