/*
 * Feeds the base downloader from a USB endpoint on the device whose serial number matches the one
 * given. HandleClientCommunication finds the device, opens an endpoint reader, signals
 * startCommHandle, subscribes to DataReceived and returns. From then on, data arrives through the
 * reader's event callback, which appends each block to LinkStream and hands off to ManageBuffer
 * the same way as the TCP downloader.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using AlroLix.Communication.Usb;
using CallaFen.Business.SpyObjects.SpyObjects;
using System;
using System.Linq;
using System.Threading;

namespace CallaFen.Business
{
    public class MidaDexUsbDownloader: MidaDexDownloaderBase
    {
        #region Attributes

        private readonly string _usbSerialNumber;
        private readonly string _usbAddress;

        private UsbDevice _usbDevice;
        private UsbEndpointReader _client;

        #endregion

        #region Constructors

        public MidaDexUsbDownloader(string usbSerialNumber, string usbAddress, string pipeName) : base(pipeName)
        {
            // Removes every "USB:" occurrence so the serial can be compared directly with the
            // enumerated devices' Serial values.
            _usbSerialNumber = usbSerialNumber.Replace("USB:", string.Empty);
            _usbAddress = usbAddress;
        }

        #endregion

        #region Methods

        protected override void HandleClientCommunication(EventWaitHandle startCommHandle)
        {
            LogManager.DisplayInfoMessage("Entering HandleClient");

            var usbDevices = CUsbComSynch.EnumerateUsbDevicesPrivate();
            
            LogManager.DisplayInfoMessage("{0} USB devices found", usbDevices.Count);
            LogManager.DisplayInfoMessage("Searching for a device with S/N {0}", _usbSerialNumber);

            // The address may carry the same "USB:" prefix; if the rest does not parse as a byte
            // (0 to 255), 102 is used.
            var endpointAddress = _usbAddress.Replace("USB:", string.Empty);

            byte endpointNumber;

            if (byte.TryParse(endpointAddress, out endpointNumber) == false)
            {
                endpointNumber = 102;
            }

            foreach (var device in usbDevices)
            {
                LogManager.DisplayInfoMessage("Device {0} : S/N : {1}", device.SymbolicName, device.Serial);
            }

            // Matching is an exact, case-sensitive string comparison, and the first match wins.
            var foundDevice = usbDevices.FirstOrDefault(d => d.Serial == _usbSerialNumber);

            if (foundDevice != null)
            {
                LogManager.DisplayInfoMessage("Initial Active End Points Count : {0}", foundDevice.UsbDevice.ActiveEndpoints.Count);
                LogManager.DisplayInfoMessage("Found Device : {0}", foundDevice.SymbolicName);

                _usbDevice = foundDevice.UsbDevice;

                // Ep02 is the default; the parsed number plus 28 replaces it only when that value
                // is a defined ReadEndpointID. The byte cast wraps, so 250 + 28 becomes 22.
                var readPipe = ReadEndpointID.Ep02;
                if (Enum.IsDefined(typeof(ReadEndpointID), (byte)(endpointNumber + 28)))
                {
                    readPipe = (ReadEndpointID)(byte)(endpointNumber + 28);
                }

                LogManager.DisplayInfoMessage("Opening a client on {0}", readPipe);

                // The reader is opened with the base class's 16 KiB receive buffer size.
                _client = _usbDevice.OpenEndpointReader(readPipe, ReceiveBufferSize);

                LogManager.DisplayInfoMessage("Client opened on {0}", readPipe);
                LogManager.DisplayInfoMessage("Current Active End Points Count : {0}", foundDevice.UsbDevice.ActiveEndpoints.Count);

                // Enables event-driven reading. After this method returns the producer task ends,
                // and data arrives only through usbClient_DataReceived.
                _client.DataReceivedEnabled = true;
                startCommHandle.Set();

                LogManager.DisplayInfoMessage("USB End Point is ready");
                _client.DataReceived += usbClient_DataReceived;
            }
            else
            {
                // A missing device is logged and then thrown as an ArgumentException, which ends
                // the producer task without setting startCommHandle.
                LogManager.DisplayErrorMessage(string.Format("Cannot find a coupler with serial number : {0}.", _usbSerialNumber));
                throw new ArgumentException(string.Format("Cannot find a coupler with serial number : {0}.", _usbSerialNumber));
            }
        }

        #endregion

        #region Events handler

        /// <summary>
        /// Runs on the reader's callback for each received block, doing the work that the TCP read
        /// loop body does.
        /// </summary>
        private void usbClient_DataReceived(object sender, EndpointDataEventArgs e)
        {       
            LogManager.DisplayInfoMessage("Listener received {0} bytes via USB", e.Count);

            if (e.Count > 0)
            {
                // Appends only the first e.Count bytes of the reader's buffer.
                this.LinkStream.Write(e.Buffer, 0, e.Count);
                DumpManager.LogListener(e.Buffer, 0, e.Count);

                Boolean isManagerWaiting = false;

                // Same two-step flag check and hand-off as the TCP producer: it wakes ManageBuffer
                // and blocks this callback until the stream has been drained.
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
                    return;
                }
            }
            else
            {
                // An empty block pauses the callback for 100 ms without adding data or handing
                // off.
                Thread.Sleep(100);
            }
        }

        #endregion
    }
}
