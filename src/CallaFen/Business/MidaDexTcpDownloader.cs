/*
 * Feeds the base downloader from a single TCP connection. It listens on the given address and
 * port, accepts one client and copies every chunk read from it into LinkStream. After each chunk
 * it hands off to ManageBuffer if that is waiting. When the client closes the connection, it marks
 * the device as finished and wakes the consumer.
 */
using CallaFen.Business.SpyObjects.SpyObjects;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CallaFen.Business
{
    public class MidaDexTcpDownloader : MidaDexDownloaderBase
    {
        #region Attributes

        private readonly TcpListener _tcpListener;
        private readonly IPAddress _ipAddress;
        private readonly Int32 _tcpPort;

        private TcpClient _connectedClient;
        private System.IO.Stream _connectedStream;

        #endregion

        #region Constructors

        public MidaDexTcpDownloader(IPAddress address, Int32 port, String pipeName) : base(pipeName)
        {
            _ipAddress = address;
            _tcpPort = port;
            _tcpListener = new TcpListener(address, port);
            // Sets the listening socket's receive buffer to 16 KiB, matching LinkStream's initial
            // capacity.
            _tcpListener.Server.ReceiveBufferSize = ReceiveBufferSize;
        }

        #endregion

        #region Methods

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Too complicate to split")]
        protected override void HandleClientCommunication(EventWaitHandle startCommHandle)
        {
            LogManager.DisplayInfoMessage("Starting TCP Server");

            _tcpListener.Start();
            LogManager.DisplayInfoMessage("TCP Server listening at {0}:{1}", _ipAddress, _tcpPort);
            // Signalled as soon as listening starts, before any client connects, so anything
            // waiting on it knows the port is open.
            startCommHandle.Set();

            // Blocks until the first client arrives; only that one client is served.
            _connectedClient = _tcpListener.AcceptTcpClient();

            _connectedStream = _connectedClient.GetStream();

            var endPoint = (_connectedClient.Client.RemoteEndPoint as IPEndPoint);
            LogManager.DisplayInfoMessage("Connection established with client: {0}:{1}", endPoint.Address, endPoint.Port);

            // Initialization of the variables :
            // buffer for the sent buffer
            var receiveBuffer = new byte[_connectedClient.ReceiveBufferSize];

            NoMoreDataSentByTheDevice = false;
            Int32 availableBytesCount;

            do
            {
                // Read blocks until data arrives and returns 0 only when the remote side closes,
                // which ends the loop.
                availableBytesCount = _connectedStream.Read(receiveBuffer, 0, receiveBuffer.Length);
                DumpManager.LogListener(receiveBuffer, 0, availableBytesCount);

                LogManager.DisplayInfoMessage("Listener received {0} bytes from the device", availableBytesCount);

                if (availableBytesCount > 0)
                {
                    LinkStream.Write(receiveBuffer, 0, availableBytesCount);
                }

                Boolean isManagerWaiting = false;

                // The flag is read without the lock first and confirmed under Lock. If
                // ManageBuffer is waiting, it is woken and this thread blocks until the stream has
                // been drained and truncated.
                if (IsManagerWaiting)
                {
                    lock (Lock)
                    {
                        isManagerWaiting = IsManagerWaiting;
                    }
                }

                if (isManagerWaiting)
                {
                    this.SynchroEventRstManagerWaitsDownloader.Set();
                    this.SynchroEventRstDownloaderWaitsManager.WaitOne();
                    // continue in a do-while still evaluates the condition, so the loop goes on
                    // only while the last read returned bytes.
                    continue;
                }
            }
            while (availableBytesCount > 0);

            // Set under Lock so ManageBuffer's locked check sees it; the event that follows wakes
            // ManageBuffer at once instead of after its 500 ms timeout.
            lock (Lock)
            {
                NoMoreDataSentByTheDevice = true;
            }

            this.SynchroEventRstManagerWaitsDownloader.Set();

            LogManager.DisplayInfoMessage("Client is disconnected");
        }

        #endregion
    }
}
