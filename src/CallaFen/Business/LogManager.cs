/*
 * Filters messages by severity against the current Level, prints each kept one to the console,
 * keeps a copy in memory and can later write the copies to LogFile. The Display*Message helpers
 * only fix the severity or format the text, then funnel into DisplayMessage(severity, message),
 * where all filtering happens. Messages is shared across threads and guarded by locking the list
 * itself.
 */
using CallaFen.Business.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CallaFen.Business
{
    public static class LogManager
    {
        #region Attributes

        /// <summary>
        /// Grows for the whole run; nothing here removes entries, and SaveMessages only reads them.
        /// </summary>
        private static readonly List<string> Messages = new List<string>();

        #endregion

        #region Properties

        public static FileInfo LogFile { get; set; }

        public static LogLevel Level { get; set; }

        #endregion

        #region Methods

        public static void DisplayMessage(LogSeverity severity, string message)
        {
            // Full keeps everything, Compact keeps warnings and errors, and ExceptionMessageOnly
            // keeps errors only; any other Level value drops every message.
            if (Level == LogLevel.Full
                || (Level == LogLevel.Compact
                    && (severity == LogSeverity.Warning || severity == LogSeverity.Error))
                || (Level == LogLevel.ExceptionMessageOnly
                    && severity == LogSeverity.Error))
            {
                // Produces a line such as "<UTC time>\t[WRN] : text"; the timestamp uses the
                // current culture's default DateTime formatting.
                String msgToDisplay = String.Format("{0}\t[{1}] : {2}", DateTime.UtcNow, GetShortName(severity), message);
                Console.WriteLine(msgToDisplay);
                lock (Messages)
                {
                    Messages.Add(msgToDisplay);
                }
            }
        }

        public static void DisplayMessage(LogSeverity severity, string format, params object[] args)
        {
            // The text is formatted before the level check, so the formatting cost and any format
            // exception occur even for messages that are then filtered out.
            DisplayMessage(severity, string.Format(format, args));
        }

        public static void DisplayInfoMessage(string message)
        {
            DisplayMessage(LogSeverity.Info, message);
        }

        public static void DisplayInfoMessage(string format, params object[] args)
        {
            DisplayMessage(LogSeverity.Info, format, args);
        }

        public static void DisplayWarningMessage(string message)
        {
            DisplayMessage(LogSeverity.Warning, message);
        }

        public static void DisplayWarningMessage(string format, params object[] args)
        {
            DisplayMessage(LogSeverity.Warning, format, args);
        }

        public static void DisplayErrorMessage(string message)
        {
            DisplayMessage(LogSeverity.Error, message);
        }

        public static void DisplayErrorMessage(string format, params object[] args)
        {
            DisplayMessage(LogSeverity.Error, format, args);
        }

        public static void SaveMessages()
        {
            if (LogFile != null)
            {
                // The file is overwritten rather than appended, and ASCII encoding replaces
                // non-ASCII characters; calling again rewrites the full history kept so far.
                using (var writer = new StreamWriter(LogFile.FullName, false, Encoding.ASCII))
                {
                    lock (Messages)
                    {
                        Messages.ForEach(writer.WriteLine);
                    }
                }
            }
        }

        private static string GetShortName(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Error:
                    return "ERR";

                case LogSeverity.Info:
                    return "INF";

                case LogSeverity.Warning:
                    return "WRN";
            }

            // Severities without a short name give null, which String.Format renders as empty
            // brackets.
            return null;
        }

        #endregion
    }
}
