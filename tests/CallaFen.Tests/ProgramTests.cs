/*
 * Drives Program.Main end to end. Each test picks a TCP port or plants a USB device, then starts a
 * pipe reader on a background task before or while Main runs. It then checks the exit code and
 * decodes the piped records with Trace. PlugCoupler sets a process-wide environment variable and
 * LogManager keeps static state, so the tests rely on running one at a time.
 */
using CallaFen.Business;
using CallaFen.Business.Enums;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// LogManager and DumpManager are static
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallaFen.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task Main_DownloadsATraceOverTcpIntoThePipe()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released
            // again so Program.Main can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var pipeName = NewPipeName();
            var logFile = Path.GetTempFileName();
            var trace = Trace.Device();

            // Main blocks until the download ends, so it runs on the thread pool while the test
            // plays the device; the log file argument is the file read back for the listening
            // line.
            var main = Task.Run(() => Program.Main(new[] { "127.0.0.1", port.ToString(), pipeName, "remote", "Full", logFile, "true" }));
            // The reader is started before any device connects; it keeps trying to reach the pipe
            // for up to 10 seconds, so it may start before Main creates it.
            var manager = ReadPipe(pipeName);
            TcpClient device = null;
            // Connecting throws SocketException until Main's server listens; the loop retries
            // every 100 ms and stops once Main has returned.
            while (device == null && !main.IsCompleted)
            {
                try
                {
                    device = new TcpClient("127.0.0.1", port);
                }
                catch (SocketException)
                {
                    await Task.Delay(100);
                }
            }

            // Disposing the client closes the connection right after the whole trace is written,
            // so Main sees the end of the stream after the last byte.
            using (device)
            {
                device.GetStream().Write(trace);
            }

            Assert.Equal(0, await main);
            Trace.AssertPiped(await manager);
            Assert.Contains("TCP Server listening at 127.0.0.1:" + port, File.ReadAllText(logFile));
            // Max picks the greatest Listener[*].log name in the test's output folder as this
            // run's dump; its bytes must equal what the device sent, unchanged.
            var dump = Directory.GetFiles(AppContext.BaseDirectory, "Listener[*].log").Max();
            Assert.Equal(trace, File.ReadAllBytes(dump));
        }

        [Fact]
        public async Task Main_DownloadsATraceFromAUsbCouplerIntoThePipe()
        {
            PlugCoupler("SN0001", Trace.Device());
            var pipeName = NewPipeName();

            var manager = ReadPipe(pipeName);

            // Main is called synchronously here, since the pipe reader already runs on its own
            // task.
            Assert.Equal(0, Program.Main(new[] { "USB:SN0001", "USB:102", pipeName, "remote" }));
            Trace.AssertPiped(await manager);
        }

        [Fact]
        public async Task Main_PipesEachEventAfterItsOwnHeader()
        {
            // A device that starts its trace again: header, events, header, events, end of file
            PlugCoupler("SN0003", Trace.Device()[..168].Concat(Trace.Device()).ToArray());
            var pipeName = NewPipeName();

            var manager = ReadPipe(pipeName);

            Assert.Equal(0, Program.Main(new[] { "USB:SN0003", "USB:102", pipeName, "remote" }));
            // Device()[..168] is the header record (8 + 128 bytes) plus the events record (8 + 24
            // bytes), without the 8-byte end-of-file record, so the types are 2, 3 and then 2, 3,
            // 1 from the full trace.
            Assert.Equal(new byte[] { 2, 3, 2, 3, 1 }, Trace.Records(await manager).Select(record => record.Type));
        }

        [Fact]
        public async Task Main_ExitsBeforeTheEndOfTheDownloadWhenARecordCannotBeRead()
        {
            // Device()'s events and end of file, without the header that the events need
            PlugCoupler("SN0002", Trace.Device()[136..]);
            var pipeName = NewPipeName();

            var manager = ReadPipe(pipeName);

            var main = Task.Run(() => Program.Main(new[] { "USB:SN0002", "USB:102", pipeName, "remote" }));
            // Dropping the first 136 bytes (8-byte record head + 128-byte header) leaves events
            // with no header; WaitAsync fails the test with a TimeoutException if Main takes over
            // 30 seconds.
            Assert.Equal((int)SpyExitCode.ExitBeforeEndOfDownload, await main.WaitAsync(TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// Each row gives the expected code, then the arguments: three arguments are too few, an
        /// empty field has its own NotProvided code, and "Loud" as the level ends in UnknownError.
        /// </summary>
        [Theory]
        [InlineData(SpyExitCode.InvalidParametersCount, "127.0.0.1", "0", "pipe")]
        [InlineData(SpyExitCode.InvalidIpAddress, "not-an-address", "0", "pipe", "remote")]
        [InlineData(SpyExitCode.TcpPortNotProvided, "127.0.0.1", "", "pipe", "remote")]
        [InlineData(SpyExitCode.InvalidTcpPort, "127.0.0.1", "65536", "pipe", "remote")]
        [InlineData(SpyExitCode.PipeNameNotProvided, "127.0.0.1", "0", "", "remote")]
        [InlineData(SpyExitCode.InvalidPipeName, "127.0.0.1", "0", "anonymous", "remote")]
        [InlineData(SpyExitCode.UsbSerialNumberNotProvided, "USB:", "USB:102", "pipe", "remote")]
        [InlineData(SpyExitCode.SynchrRemoteCommandWaitHandleNameNotProvided, "127.0.0.1", "0", "pipe", "")]
        [InlineData(SpyExitCode.UnknownError, "127.0.0.1", "0", "pipe", "remote", "Loud")]
        public void Main_RefusesAParameterWithItsExitCode(SpyExitCode expected, params string[] args)
        {
            Assert.Equal((int)expected, Program.Main(args));
        }

        [Fact]
        public void Main_ExitsBeforeTheEndOfTheDownloadWhenNoManagerOpensThePipe()
        {
            // With no client on the pipe, Main returns ExitBeforeEndOfDownload instead of 0.
            Assert.Equal((int)SpyExitCode.ExitBeforeEndOfDownload, Program.Main(new[] { "127.0.0.1", "0", NewPipeName(), "remote" }));
        }

        [Fact]
        public void LogManager_KeepsTheSeveritiesThatItsLevelShows()
        {
            // Expected: Full keeps all three severities, Compact warnings and errors,
            // ExceptionMessageOnly errors only, None nothing; each text carries its level name so
            // a kept line shows which level let it through.
            var levels = new[] { LogLevel.Full, LogLevel.Compact, LogLevel.ExceptionMessageOnly, LogLevel.None };
            LogManager.LogFile = new FileInfo(Path.GetTempFileName());
            foreach (var level in levels)
            {
                LogManager.Level = level;
                LogManager.DisplayInfoMessage("info {0}", level);
                LogManager.DisplayWarningMessage("warning {0}", level);
                LogManager.DisplayErrorMessage("error {0}", level);
            }

            LogManager.SaveMessages();

            var log = File.ReadAllLines(LogManager.LogFile.FullName);
            // Lines are matched by suffix since logged lines start with more than the message; the
            // result keeps this list's order, so the equality checks both kept and dropped
            // messages.
            var kept = levels.SelectMany(level => new[] { "[INF] : info ", "[WRN] : warning ", "[ERR] : error " }.Select(message => message + level))
                .Where(message => log.Any(line => line.EndsWith(message)));
            Assert.Equal(new[] { "[INF] : info Full", "[WRN] : warning Full", "[ERR] : error Full", "[WRN] : warning Compact", "[ERR] : error Compact", "[ERR] : error ExceptionMessageOnly" }, kept);
        }

        [Fact]
        public void LogManager_KeepsEveryMessageLoggedFromSeveralThreads()
        {
            LogManager.Level = LogLevel.Full;
            LogManager.LogFile = new FileInfo(Path.GetTempFileName());

            var console = Console.Out;
            // Console output is silenced for the 100000 calls and restored before saving.
            Console.SetOut(TextWriter.Null);
            Parallel.For(0, 100000, i => LogManager.DisplayInfoMessage("thread message {0}", i));
            Console.SetOut(console);
            LogManager.SaveMessages();

            // An exact count of 100000 requires every concurrent call to be kept once.
            Assert.Equal(100000, File.ReadLines(LogManager.LogFile.FullName).Count(line => line.Contains("[INF] : thread message ")));
        }

        /// <summary>
        /// Plugs in a stand-in coupler that sends the trace.
        /// </summary>
        private static void PlugCoupler(string serialNumber, byte[] trace)
        {
            // A fresh temporary folder holds one file named by the serial number; with
            // USB_DEVICES_DIR set, EnumerateUsbDevicesPrivate lists it as a device whose reads
            // return the trace, and the variable stays set for later tests.
            var devices = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(devices, serialNumber), trace);
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", devices);
        }

        private static string NewPipeName()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test gets a pipe name of
            // its own.
            return "callafen-" + Guid.NewGuid().ToString("N");
        }

        private static Task<byte[]> ReadPipe(string pipeName)
        {
            return Task.Run(() =>
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
                {
                    // Connect throws TimeoutException after 10 seconds without a server, faulting
                    // the task; CopyTo returns only when the server closes its end, so the result
                    // is the whole download.
                    client.Connect(10000);
                    var piped = new MemoryStream();
                    client.CopyTo(piped);
                    return piped.ToArray();
                }
            });
        }
    }
}
