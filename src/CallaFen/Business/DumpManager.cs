/*
 * Appends raw byte traffic to two timestamped files next to the executing assembly: one for bytes
 * the listener side receives, one for bytes the manager side reads. Both paths are fixed once in
 * the static constructor. Writes to either file go through one shared lock and happen only while
 * IsEnabled is set.
 */
using System;
using System.IO;
using System.Reflection;

namespace CallaFen.Business
{
    public static class DumpManager
    {
        #region Attributes

        private static readonly String AppPath;
        private static readonly FileInfo ListenerFileInfo;
        private static readonly FileInfo ManagerFileInfo;
        private static readonly Object Lock;

        #endregion

        #region Properties

        public static Boolean IsEnabled { get; set; }

        #endregion

        #region Constructors

        static DumpManager()
        {
            // Files go in the directory that holds the executing assembly, not the current working
            // directory.
            AppPath = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
            Lock = new object();

            // One UTC timestamp is taken so both file names carry the same yyyyMMddHHmmss stamp.
            var now = DateTime.UtcNow;
            ListenerFileInfo = new FileInfo(Path.Combine(AppPath, String.Format("Listener[{0:yyyyMMddHHmmss}].log", now)));
            ManagerFileInfo = new FileInfo(Path.Combine(AppPath, String.Format("Manager[{0:yyyyMMddHHmmss}].log", now)));
        }

        #endregion

        #region Methods

        private static void WriteToFile(FileInfo fileInfo, Byte[] buffer, Int32 offset, Int32 count)
        {
            // One lock covers both files, so listener and manager writes are serialized against
            // each other.
            lock (Lock)
            {
                // Nothing is written while disabled, and a zero or negative count is ignored, so
                // callers can pass a read result of 0 without checking it.
                if (IsEnabled && count > 0)
                {
                    // Extracts the bytes into a new array
                    var newBuffer = new Byte[count];
                    Buffer.BlockCopy(buffer, offset, newBuffer, 0, count);

                    // The file is opened in append mode and closed again on every call, so each
                    // chunk lands after the previous one.
                    using (var stream = fileInfo.Open(FileMode.Append, FileAccess.Write))
                    {
                        stream.Write(newBuffer, 0, newBuffer.Length);
                    }
                }
            }
        }

        public static void LogListener(Byte[] buffer, Int32 offset, Int32 count)
        {
            WriteToFile(ListenerFileInfo, buffer, offset, count);
        }

        public static void LogManager(Byte[] buffer, Int32 offset, Int32 count)
        {
            WriteToFile(ManagerFileInfo, buffer, offset, count);
        }

        #endregion
    }
}
