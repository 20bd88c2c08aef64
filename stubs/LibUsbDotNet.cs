// Stand-in for LibUsbDotNet and AlroLix's USB enumeration, with a plain stand-in for the coupler:
// each entry of the folder that USB_DEVICES_DIR names is one device, its file name the serial number,
// and what is read from it (a file or a FIFO) is what the device sends on its IN endpoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
        Ep02,
        Ep03,
        Ep04,
        Ep05,
        Ep06,
        Ep07,
        Ep08,
        Ep09,
        Ep10,
        Ep11,
        Ep12,
        Ep13,
        Ep14,
        Ep15
    }

    public class EndpointDataEventArgs : EventArgs
    {
        public EndpointDataEventArgs(byte[] buffer, int count)
        {
            Buffer = buffer;
            Count = count;
        }

        public byte[] Buffer { get; private set; }

        public int Count { get; private set; }
    }
}

namespace LibUsbDotNet
{
    public class UsbDevice
    {
        private readonly string _path;

        public UsbDevice(string path)
        {
            _path = path;
            ActiveEndpoints = new List<UsbEndpointReader>();
        }

        public List<UsbEndpointReader> ActiveEndpoints { get; private set; }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID, int readBufferSize)
        {
            var reader = new UsbEndpointReader(_path, readBufferSize);
            ActiveEndpoints.Add(reader);
            return reader;
        }
    }

    public class UsbEndpointReader
    {
        private readonly string _path;
        private readonly int _readBufferSize;
        private volatile bool _dataReceivedEnabled;

        public UsbEndpointReader(string path, int readBufferSize)
        {
            _path = path;
            _readBufferSize = readBufferSize;
        }

        public event EventHandler<EndpointDataEventArgs> DataReceived;

        /// <summary>
        /// True starts a background reader, which sends once DataReceived has a handler; false stops it.
        /// </summary>
        public bool DataReceivedEnabled
        {
            get
            {
                return _dataReceivedEnabled;
            }
            set
            {
                var start = value && !_dataReceivedEnabled;
                _dataReceivedEnabled = value;

                if (start)
                {
                    Task.Factory.StartNew(Read, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }
            }
        }

        private void Read()
        {
            SpinWait.SpinUntil(() => DataReceived != null || !_dataReceivedEnabled);

            using (var stream = File.OpenRead(_path))
            {
                var buffer = new byte[_readBufferSize];
                int count;
                while (_dataReceivedEnabled && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    DataReceived(this, new EndpointDataEventArgs(buffer, count));
                }
            }
        }
    }
}

namespace AlroLix.Communication.Usb
{
    public class CUsbDeviceInfo
    {
        public string Serial { get; set; }

        public string SymbolicName { get; set; }

        public UsbDevice UsbDevice { get; set; }
    }

    public static class CUsbComSynch
    {
        /// <summary>
        /// The devices of the folder that USB_DEVICES_DIR names; none when it is unset.
        /// </summary>
        public static List<CUsbDeviceInfo> EnumerateUsbDevicesPrivate()
        {
            var folder = Environment.GetEnvironmentVariable("USB_DEVICES_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                return new List<CUsbDeviceInfo>();
            }

            return Directory.GetFileSystemEntries(folder)
                .Select(path => new CUsbDeviceInfo { Serial = Path.GetFileName(path), SymbolicName = path, UsbDevice = new UsbDevice(path) })
                .ToList();
        }
    }
}
