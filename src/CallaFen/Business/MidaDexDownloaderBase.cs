/*
 * Relays a device's byte stream to one client of an outbound named pipe, re-framing it into spy
 * records on the way. The subclass's HandleClientCommunication is the producer and appends raw
 * bytes to LinkStream. ManageBuffer runs on its own task once a pipe client connects and is the
 * consumer: it drains LinkStream, splits it into type/size/payload frames, builds records via
 * GetSpyRecord and writes them to the pipe. The two sides coordinate through Lock,
 * IsManagerWaiting, NoMoreDataSentByTheDevice and two AutoResetEvents. Start must come before
 * Stop, and Stop blocks until ManageBuffer has ended.
 */
using AlroLix.Conversions;
using AlroLix.Tools.ExtensionMethods;
using AlroLix.Tools.Wpf;
using CallaFen.Business.Enums;
using CallaFen.Business.Interfaces;
using CallaFen.Business.SpyObjects;
using CallaFen.Business.SpyObjects.SpyObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CallaFen.Business
{
    public abstract class MidaDexDownloaderBase : IMidaDexDownloader, IDisposable
    {
        #region Attributes

        /// <summary>
        /// With a capacity of zero, the count check in ManageBuffer always flushes before adding.
        /// The list therefore holds at most one pending record, which is written when the next
        /// frame is processed.
        /// </summary>
        private const int RecordsBufferSize = 0;
        /// <summary>
        /// Every frame starts with two 4-byte integers, type then size, so a frame header is
        /// IntSize * 2 = 8 bytes.
        /// </summary>
        private const int IntSize = 4;
        protected const int ReceiveBufferSize = 16*1024;
        protected const int InPipeBufferSize = 1 * 1024 * 8;
        protected const int OutPipeBufferSize = 4 * 1024 * 8;

        /// <summary>
        /// Records of these types skip the pending list: they are written right away, after any
        /// pending record, with a one-second timeout.
        /// </summary>
        private static readonly ESpyDataType[] TypesToSendDirectly =
            {
                ESpyDataType.Header
            };
        private static readonly ISpyCallbackFunction CallbackFunction =
            new SpyCallbackFunction
            {
                SpyChars = true
            };
        
        /// <summary>
        /// Hand-off buffer between the two sides: the subclass writes raw device bytes here, and
        /// ManageBuffer reads all of it and truncates it to zero length.
        /// </summary>
        protected readonly MemoryStream LinkStream;

        /// <summary>
        /// Set by the producer, or once the device stops, to wake ManageBuffer early from its 500
        /// ms wait.
        /// </summary>
        protected readonly AutoResetEvent SynchroEventRstManagerWaitsDownloader;
        /// <summary>
        /// Set by ManageBuffer after it has drained LinkStream, releasing a producer that is
        /// blocked in its hand-off.
        /// </summary>
        protected readonly AutoResetEvent SynchroEventRstDownloaderWaitsManager;
        /// <summary>
        /// Set in ManageBuffer's finally block; Stop waits on it.
        /// </summary>
        protected readonly AutoResetEvent StopEvent;
        protected readonly Object Lock;
        /// <summary>
        /// True while ManageBuffer is in its wait phase; producers read it to decide whether to
        /// hand off.
        /// </summary>
        protected Boolean IsManagerWaiting;
        /// <summary>
        /// Once this is true, ManageBuffer stops waiting between drains and parses whatever bytes
        /// remain.
        /// </summary>
        protected Boolean NoMoreDataSentByTheDevice;

        private readonly NamedPipeServerStream _pipeServer;
        private readonly String _pipeName;
        private readonly BinaryWriter _writer;
        private readonly List<SpyRecord> _recordsBuffer;

        /// <summary>
        /// Counts Header frames so that the first one can be kept in FirstHeaderRecord.
        /// </summary>
        private long _nbHeaderReceived;
        private Task _handleCommunicationTask;
        private Task _manageBufferTask;

        #endregion

        #region Properties

        private HeaderRecord FirstHeaderRecord { get; set; }

        /// <summary>
        /// Event and RF frames take their swap flag and event counter from this header, so a Header
        /// frame must arrive before any of them.
        /// </summary>
        private HeaderRecord LastHeaderReceived { get; set; }

        #endregion

        #region Constructors

        protected MidaDexDownloaderBase(String pipeName)
        {
            _pipeName = pipeName;
            // Outbound-only pipe with a single allowed instance, an 8192-byte in-buffer size and a
            // 32768-byte out-buffer size.
            _pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.WriteThrough, InPipeBufferSize, OutPipeBufferSize);
            _writer = new BinaryWriter(_pipeServer, Encoding.ASCII);
            _recordsBuffer = new List<SpyRecord>(RecordsBufferSize);
            // 16 KiB is only the initial capacity; the stream grows if the producer writes more
            // before the next drain.
            LinkStream = new MemoryStream(ReceiveBufferSize);

            SynchroEventRstManagerWaitsDownloader = new AutoResetEvent(false);
            SynchroEventRstDownloaderWaitsManager = new AutoResetEvent(false);
            StopEvent = new AutoResetEvent(false);

            Lock = new Object();
        }

        #endregion

        #region Methods

        public void Start(EventWaitHandle startCommHandle)
        {
            LogManager.DisplayInfoMessage("Pipe Server waiting for connection on: '{0}'", _pipeName);

            // The producer starts before the pipe client connects, so device bytes can pile up in
            // LinkStream until ManageBuffer begins.
            _handleCommunicationTask = TaskFactoryHelper.StartNew(() => HandleClientCommunication(startCommHandle));

            // Waits at most 10 seconds for a pipe client; otherwise Start throws and ManageBuffer
            // is not started.
            if (TaskFactoryHelper.StartNew(() =>
                {
                    _pipeServer.WaitForConnection();
                    LogManager.DisplayInfoMessage("Client connected");
                }).Wait(10000))
            {
                Thread.Sleep(500);
                _manageBufferTask = TaskFactoryHelper.StartNew(ManageBuffer);
            }
            else
            {
                throw new ApplicationException("No client connected");
            }
        }

        protected abstract void HandleClientCommunication(EventWaitHandle startCommHandle);

        public virtual void Stop()
        {
            LogManager.DisplayInfoMessage("Stopping server");
          
            // Returns once ManageBuffer has exited, which happens only after an EndOfFile frame or
            // an exception.
            StopEvent.WaitOne();
            _manageBufferTask.Wait();

            LogManager.DisplayInfoMessage("Waiting for disconnection of client");
            // WaitForPipeDrain is called only on Windows, where it waits for the client to read
            // everything before the pipe is closed.
            if (OperatingSystem.IsWindows())
            {
                _pipeServer.WaitForPipeDrain();
            }

            _writer.Close();

            if (_pipeServer.IsConnected)
            {
                _pipeServer.Disconnect();
            }

            _pipeServer.Close();

            LogManager.DisplayInfoMessage("Server stopped");
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Too complicate to split")]
        private void ManageBuffer()
        {
            try
            {
                // Holds the bytes of an incomplete frame from the previous pass; they are placed
                // in front of the next drain.
                var remain = new Byte[] { };

                LogManager.DisplayInfoMessage("Start to manage buffer");
                Boolean endOfFile = false;
                do
                {
                    lock (Lock)
                    {
                        IsManagerWaiting = true;
                    }

                    var wait = false;
                    // The flag is read without the lock first and confirmed under Lock; once the
                    // device is done, ManageBuffer no longer sleeps between passes.
                    if (NoMoreDataSentByTheDevice == false)
                    {
                        lock (Lock)
                        {
                            wait = NoMoreDataSentByTheDevice == false;
                        }
                    }

                    if (wait)
                    {
                        // Returns early when the producer signals, otherwise after 500 ms, so a
                        // pass runs at least about twice a second while data is still expected.
                        this.SynchroEventRstManagerWaitsDownloader.WaitOne(500);
                    }

                    lock (Lock)
                    {
                        IsManagerWaiting = false;
                    }

                    LinkStream.Flush();

                    // Reads the whole stream
                    var readDataBuffer = new byte[LinkStream.Length + remain.Length];
                    Buffer.BlockCopy(remain, 0, readDataBuffer, 0, remain.Length);

                    LinkStream.Position = 0;
                    // Reads from position 0 into the buffer after the carried-over bytes. For
                    // example, 3 carried bytes and 20 new ones give a 23-byte buffer with the new
                    // data at offset 3.
                    var availableBytesCount = LinkStream.Read(readDataBuffer, remain.Length, (int)LinkStream.Length);

                    DumpManager.LogManager(readDataBuffer, remain.Length, availableBytesCount);
                    // The stream is truncated before the producer is released, so the producer's
                    // next write starts a fresh batch.
                    this.LinkStream.SetLength(0);

                    // Releases a producer blocked in its hand-off; if none is blocked, the event
                    // stays set until the next producer wait.
                    this.SynchroEventRstDownloaderWaitsManager.Set();

                    // Parses the buffer
                    remain = new Byte[] { };
                    var index = 0;
                    var remainingBytes = readDataBuffer.Length;

                    while (remainingBytes > 0)
                    {
                        // A frame header needs 8 bytes; a shorter tail is carried over as remain.
                        if (remainingBytes >= IntSize * 2)
                        {
                            var type = GetNextInt32(readDataBuffer, index);

                            // Undefined types only log a warning and are still parsed into
                            // records; type 0 is exempt from the warning.
                            if (type != 0 && !Enum.IsDefined(typeof(ESpyDataType), type))
                            {
                                LogManager.DisplayWarningMessage("Type '{0}' is not a valid Spy data type.", type);
                            }

                            var size = GetNextInt32(readDataBuffer, index + IntSize);

                            LogManager.DisplayInfoMessage("Type : {0}", type);
                            LogManager.DisplayInfoMessage("Size : {0}", size);

                            // Worked example: 20 bytes holding an 8-byte header with size 10 pass
                            // this check (12 >= 10) and consume 18 bytes. That leaves 2 bytes,
                            // fewer than a header, which are carried over.
                            if (remainingBytes - IntSize * 2 >= size)
                            {
                                // Remove 2 Int32 previously read
                                remainingBytes -= IntSize * 2;
                                index += IntSize * 2;

                                byte[] value;
                                // Little extra checking
                                if (size > 0)
                                {
                                    value = new byte[size];
                                    Buffer.BlockCopy(readDataBuffer, index, value, 0, size);

                                    index += size;
                                    remainingBytes -= size;
                                }
                                else
                                {
                                    value = new byte[] { };
                                }

                                var spyData = new SpyData(type, size, value);

                                // GetSpyRecord also updates header state and event counters, so
                                // frames must be processed in arrival order.
                                var record = GetSpyRecord(spyData, CallbackFunction);
                                if (TypesToSendDirectly.Contains(record.Data.Type))
                                {
                                    FlushBuffer();
                                    LogManager.DisplayInfoMessage("Sending Data Type {0}", spyData.Type);
                                    // The write runs on a separate task so that a stalled pipe
                                    // client surfaces as a TimeoutException after one second. That
                                    // exception ends ManageBuffer, and the finally block then
                                    // releases Stop.
                                    if (!TaskFactoryHelper.StartNew(() => record.Write(_writer, CallbackFunction)).Wait(1000))
                                    {
                                        throw new TimeoutException();
                                    }

                                    LogManager.DisplayInfoMessage("Data Type: {0} sent", spyData.Type);
                                }
                                else
                                {
                                    if (_recordsBuffer.Count >= RecordsBufferSize)
                                    {
                                        FlushBuffer();
                                    }

                                    _recordsBuffer.Add(record);
                                }

                                LogManager.DisplayInfoMessage("Remaining Bytes : {0}", remainingBytes);
                                LogManager.DisplayInfoMessage("Current Index : {0}", index);
                                LogManager.DisplayInfoMessage("Sum : {0}", (index + remainingBytes));
                                LogManager.DisplayInfoMessage("Total Length : {0}", readDataBuffer.Length);
                        
                                // For EndOfFile, FlushBuffer sends the EndOfFile record itself and
                                // both loops end; any bytes after it in this drain are dropped.
                                if (spyData.Type == ESpyDataType.EndOfFile)
                                {
                                    FlushBuffer();
                                    LogManager.DisplayInfoMessage("EOF");
                                    endOfFile = true;
                                    break;
                                }

                                continue;
                            }

                            // Getting here after the device has stopped means a frame's payload is
                            // cut short with no more data expected; the partial bytes are still
                            // kept as remain.
                            if (!wait)
                            {
                                LogManager.DisplayErrorMessage("Shouldn't happen :-(");
                            }

                            // Keeps the frame header and its partial payload so the frame is
                            // parsed again once more bytes arrive.
                            remain = new Byte[readDataBuffer.Length - index];
                            Buffer.BlockCopy(readDataBuffer, index, remain, 0, readDataBuffer.Length - index);

                            // Not enough remaining data
                            break;
                        }

                        // Fewer than 8 bytes are left, which is not enough for a frame header, so
                        // they are carried into the next pass.
                        remain = new Byte[readDataBuffer.Length - index];
                        Buffer.BlockCopy(readDataBuffer, index, remain, 0, readDataBuffer.Length - index);

                        // Not enough remaining data
                        break;
                    }
                }
                while (endOfFile == false);
            }
            finally
            {
                // Signalled on both a normal end and an exception, so the wait in Stop returns
                // either way.
                this.StopEvent.Set();
            }
        }

        private void FlushBuffer()
        {
            foreach (var record in _recordsBuffer)
            {
                LogManager.DisplayInfoMessage("Sending record of type {0} ({1} bytes)", record.Data.Type, record.Data.Size);
                // The writer is flushed after each record, so every record is pushed to the pipe
                // before the next one is logged.
                record.Write(_writer, CallbackFunction);
                _writer.Flush();
                LogManager.DisplayInfoMessage("Record {0} Sent", record.Data.Type);
            }

            _recordsBuffer.Clear();
        }

        /// <summary>
        /// Closes the writer and disconnects the pipe only if a client is still attached, then
        /// disposes it; it may also run after Stop has already closed both.
        /// </summary>
        public virtual void Dispose()
        {
            if (_writer != null)
            {
                _writer.Close();
                _writer.Dispose();
            }

            if (_pipeServer != null)
            {
                if (_pipeServer.IsConnected)
                {
                    _pipeServer.Disconnect();
                }

                _pipeServer.Dispose();
            }
        }

        /// <summary>
        /// Copies 4 bytes at index, converts them with BitConverter and passes the result through
        /// CHexTools.SwapInt32. Callers have already checked that at least 8 bytes remain from
        /// index.
        /// </summary>
        protected int GetNextInt32(byte[] readDataBuffer, int index)
        {
            var intBytes = new byte[IntSize];
            Buffer.BlockCopy(readDataBuffer, index, intBytes, 0, IntSize);
            return (int)CHexTools.SwapInt32(BitConverter.ToUInt32(intBytes, 0));
        }

        protected SpyRecord GetSpyRecord(SpyData data, ISpyCallbackFunction function)
        {
            SpyRecord record;

            switch (data.Type)
            {
                // Every Header becomes the new LastHeaderReceived and is flagged as the latest;
                // the first one is also kept as FirstHeaderRecord.
                case ESpyDataType.Header:
                    record = BuildRecord<HeaderRecord>(data, function);
                    record.IsLastReceivedHeader = true;
                    LastHeaderReceived = record.Cast<HeaderRecord>();

                    if (_nbHeaderReceived == 0)
                    {
                        FirstHeaderRecord = LastHeaderReceived;
                    }

                    _nbHeaderReceived++;
                    break;

                case ESpyDataType.Event:
                case ESpyDataType.Measure:
                case ESpyDataType.VccMeasure:
                case ESpyDataType.VccMeasure2:
                    // Each of these records copies the current header's swap and 64-bit flags,
                    // increments that header's EventsNumber and takes the new value as its own
                    // count.
                    record = BuildRecord<EventRecord>(data, function);

                    var eventRecord = record.Cast<EventRecord>();

                    eventRecord.IsSwappedHeader = LastHeaderReceived.Swapped;
                    eventRecord.Is64BitsEvent = LastHeaderReceived.Is64BitsFileFormat();

                    LastHeaderReceived.EventsNumber++;
                    eventRecord.ReceivedEventsNumber = LastHeaderReceived.EventsNumber;
                    break;
                
                // RF measures count toward the same header counter but do not take the 64-bit
                // flag.
                case ESpyDataType.RfMeasure:
                    record = BuildRecord<RfMeasureRecord>(data, function);

                    var rfRecord = record.Cast<RfMeasureRecord>();
                    rfRecord.IsSwappedHeader = LastHeaderReceived.Swapped;

                    LastHeaderReceived.EventsNumber++;
                    rfRecord.ReceivedEventsNumber = LastHeaderReceived.EventsNumber;
                    break;

                case ESpyDataType.EndOfFile:
                    record = BuildRecord<EndOfFileRecord>(data, function);
                    break;

                // Types without a case still produce a record, so the frame is forwarded rather
                // than dropped.
                default:
                    record = BuildRecord<UnknownRecord>(data, function);
                    break;
            }

            return record;
        }

        /// <summary>
        /// Builds every record kind the same way: parameterless construction, then Init with the
        /// frame and the shared callback function.
        /// </summary>
        private T BuildRecord<T>(SpyData data, ISpyCallbackFunction function) where T : SpyRecord, new()
        {
            var record = new T();
            record.Init(data, function);

            return record;
        }

        #endregion
    }
}
