/*
 * Parses the command line for a downloader reached either by TCP address and port or by USB serial
 * number and endpoint, sets logging and dumping from the optional arguments, then runs the
 * downloader. Run checks the arguments in a fixed order and returns the first SpyExitCode that
 * applies. Main prints the message for that code, saves the log messages and returns the code as
 * the process exit code.
 */
using CallaFen.Business;
using CallaFen.Business.Enums;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CallaFen
{
    /// <summary>
    /// CallaFen &lt;ipAddress&gt; &lt;tcpPort&gt; &lt;pipeName&gt; &lt;remoteCommandWaitHandleName&gt; [&lt;logLevel&gt; [&lt;logFile&gt; [&lt;dump&gt;]]]
    /// CallaFen USB:&lt;serialNumber&gt; USB:&lt;endpoint&gt; &lt;pipeName&gt; &lt;remoteCommandWaitHandleName&gt; [&lt;logLevel&gt; [&lt;logFile&gt; [&lt;dump&gt;]]]
    /// </summary>
    public static class Program
    {
        #region Methods

        public static int Main(string[] args)
        {
            var exitCode = Run(args);

            Console.WriteLine(ExitCodeManager.GetErrorMessage(exitCode));
            LogManager.SaveMessages();

            return (int)exitCode;
        }

        private static SpyExitCode Run(string[] args)
        {
            // Four arguments are required; the log level, log file and dump flag are optional, in
            // that order.
            if (args.Length < 4 || args.Length > 7)
            {
                return SpyExitCode.InvalidParametersCount;
            }

            var level = LogLevel.None;
            var dump = false;
            // Each optional argument is parsed only when present, so a missing one keeps its
            // default: no logging and no dump.
            if ((args.Length > 4 && !Enum.TryParse(args[4], out level))
                || (args.Length > 6 && !bool.TryParse(args[6], out dump)))
            {
                return SpyExitCode.UnknownError;
            }

            LogManager.Level = level;
            LogManager.LogFile = args.Length > 5 ? new FileInfo(args[5]) : null;
            DumpManager.IsEnabled = dump;

            var isUsb = args[0].StartsWith("USB:");
            IPAddress address = null;
            ushort port = 0;

            if (isUsb)
            {
                // A bare "USB:" has no serial number, while "USB:1234" goes on. In USB mode
                // args[1] is not parsed as a port and is passed to the USB downloader unchanged.
                if (args[0].Length == "USB:".Length)
                {
                    return SpyExitCode.UsbSerialNumberNotProvided;
                }
            }
            else
            {
                if (String.IsNullOrEmpty(args[0]))
                {
                    LogManager.DisplayWarningMessage(ExitCodeManager.GetErrorMessage(SpyExitCode.IpAddressNotProvided));
                    // An empty address falls back to the local host's first IPv4 address; First
                    // throws if the host has none.
                    address = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                else if (!IPAddress.TryParse(args[0], out address))
                {
                    return SpyExitCode.InvalidIpAddress;
                }

                if (String.IsNullOrEmpty(args[1]))
                {
                    return SpyExitCode.TcpPortNotProvided;
                }

                // The port must fit a ushort, so "70000" gives InvalidTcpPort.
                if (!ushort.TryParse(args[1], out port))
                {
                    return SpyExitCode.InvalidTcpPort;
                }
            }

            if (String.IsNullOrEmpty(args[2]))
            {
                return SpyExitCode.PipeNameNotProvided;
            }

            if (String.IsNullOrEmpty(args[3]))
            {
                return SpyExitCode.SynchrRemoteCommandWaitHandleNameNotProvided;
            }

            IMidaDexDownloader downloader;
            try
            {
                downloader = isUsb
                    ? new MidaDexUsbDownloader(args[0], args[1], args[2])
                    : new MidaDexTcpDownloader(address, port, args[2]);
            }
            catch (ArgumentException)
            {
                // Any ArgumentException from either constructor is reported as an invalid pipe
                // name.
                return SpyExitCode.InvalidPipeName;
            }

            try
            {
                // .NET has named wait handles on Windows only: elsewhere the log says when the downloader is ready
                using (var remoteCommandHandle = new EventWaitHandle(false, EventResetMode.ManualReset, OperatingSystem.IsWindows() ? args[3] : null))
                {
                    // Stop runs only after Start returns; an exception from either is logged and
                    // reported as an early exit.
                    downloader.Start(remoteCommandHandle);
                    downloader.Stop();
                }
            }
            catch (Exception ex)
            {
                LogManager.DisplayErrorMessage(ex.Message);
                return SpyExitCode.ExitBeforeEndOfDownload;
            }
            finally
            {
                // Runs whether the download succeeded or threw.
                downloader.Dispose();
            }

            return SpyExitCode.ExitSuccessful;
        }

        #endregion
    }
}
