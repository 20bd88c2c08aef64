/*
 * Record classes that each wrap one SpyData chunk: Init parses it, using the ISpyCallbackFunction
 * helpers for headers, and Write emits it as the 5-byte prefix followed by the header or the
 * samples, swapped when requested. Header records flag big-endian input through Swapped, while
 * event records swap only when the caller sets IsSwappedHeader after Init. CHeader holds the
 * parsed header fields, alongside the endianness and header-id enums.
 */
using System;
using System.IO;
using MPModel.Tools.ExtensionMethods;
using MPSDK.Tools;
using CallaFen.Business.Enums;
using CallaFen.Business.Interfaces;

namespace CallaFen.Business.SpyObjects.SpyObjects
{
    public abstract class SpyObject : IDisposable
    {
        protected SpyObject()
        {
        }

        public bool Swapped { get; set; }
        public abstract void Write(BinaryWriter writer, ISpyCallbackFunction function);
        public abstract void Dispose();

        public virtual void Init(SpyData data, ISpyCallbackFunction function)
        { }
    }

    public abstract class SpyRecord : SpyObject
    {
        public bool IsLastReceivedHeader { get; set; }
        protected CCharEvent[] LastEventSpied { get; set; }

        /// <summary>
        /// Stores the chunk; Dispose later calls Data.Dispose, so Init must run before Dispose.
        /// </summary>
        public override void Init(SpyData data, ISpyCallbackFunction function)
        {
            Data = data;
        }


        public SpyData Data { get; set; }

        public override void Dispose()
        {
            Data.Dispose();
            Data = null;
            LastEventSpied = null;
        }
    }
    /// <summary>
    /// This class is used to transmite the informations between the target and the spy
    /// </summary>
    public class HeaderRecord : SpyRecord
    {
        /// <summary>
        /// Same type byte offset as in SpyCallbackFunction (78).
        /// </summary>
        private const int TraceTypeOffset = 78;

        public CHeader Header;
        public int EventsNumber;
        public ESpyHeaderType HeaderType;

        public override void Init(SpyData data, ISpyCallbackFunction function)
        {
            base.Init(data, function);
            Header = new CHeader();
            // Reads the type byte directly, so Data.Datas must be longer than 78 bytes; unknown
            // values map to Unknown without failing.
            int itype = Data.Datas[TraceTypeOffset];
            if (Enum.IsDefined(typeof(ESpyHeaderType), itype))
            {
                HeaderType = (ESpyHeaderType)itype;
            }
            else
            {
                HeaderType = ESpyHeaderType.Unknown;
            }

            function.CopyBytesToHeader(Header, Data.Datas);
            // Only big-endian headers are swapped and flagged; SwapHeader also sets endian to
            // little-endian.
            if (Header.endian != (ushort)ESpyFileFormat.BigEndian)
                return;
            Swapped = true;
            function.SwapHeader(Header);
        }

        public bool Is64BitsFileFormat()
        {
            // Headers whose id matches the Mp500 display name use 8-byte events.
            return Header.id == EHeaderIdentifier.Mp500.GetName();
        }

        public override void Write(BinaryWriter writer, ISpyCallbackFunction function)
        {
            if (writer == null)
                return;

            // Writes the prefix, then the header as re-encoded by WriteHeaderToFile rather than
            // the raw bytes, so a swapped header is stored in converted form.
            Data.Write(writer, function);
            function.WriteHeaderToFile(Header, writer);
        }

        public override void Dispose()
        {
            base.Dispose();
            Header = null;
        }
    }

    /// <summary>
    /// This record is used to indicate the end of the file to the SPY
    /// </summary>
    public class EndOfFileRecord : HeaderRecord
    {
        /// <summary>
        /// Skips header parsing, so Header stays null and Write emits only the prefix.
        /// </summary>
        public override void Init(SpyData data, ISpyCallbackFunction function)
        {
            Data = data;
        }


        public override void Write(BinaryWriter writer, ISpyCallbackFunction function)
        {
            if (writer == null)
                return;

            Data.Write(writer, function);
        }
    }

    public class EventRecord : SpyRecord
    {
        public int ReceivedEventsNumber { get; set; }
        public bool IsSwappedHeader { get; set; }
        public bool Is64BitsFileFormatHeader { get; set; }
        public bool Is64BitsEvent { get; set; }
        public virtual int EventsNumber
        {
            get
            {
                // For example, a 64-byte chunk holds 8 events at 8 bytes each or 16 at 4 bytes
                // each.
                return Is64BitsEvent ? Data.Size / 8 : Data.Size / 4;
            }
        }

        public override void Init(SpyData data, ISpyCallbackFunction function)
        {
            base.Init(data, function);
            // Init clears swapping; callers set IsSwappedHeader and Is64BitsEvent afterwards for
            // Write to use them.
            IsSwappedHeader = false;
        }

        public override void Write(BinaryWriter writer, ISpyCallbackFunction function)
        {
            if (writer == null)
                return;
            
            var newData = IsSwappedHeader ? function.SwapEvents(Data.Datas, EventsNumber, Is64BitsEvent) : Data.Datas;
            if (function.SpyChars)
            {
                // Decoded characters are kept in the protected LastEventSpied, where subclasses
                // can read them.
                LastEventSpied = function.GetChars(newData);
            }

            Data.Write(writer, function);
            writer.Write(newData);
        }
    }

    /// <summary>
    /// Enum permettant de connaître le format du fichier généré
    /// </summary>
    public enum ESpyFileFormat
    {
        /// <summary>
        /// Both values read the same in either byte order, so the marker is recognised before any
        /// swap.
        /// </summary>
        BigEndian = 0x4D4D,
        LittleEndian = 0x4949
    }

    /// <summary>
    /// Enum permettant d'identifier le type du Header
    /// </summary>
    public enum EHeaderIdentifier
    {
        /// <summary>
        /// These display names are compared with CHeader.id through GetName().
        /// </summary>
        [MPModel.Tools.Enums.EnumDisplayName("MPCS")]
        Mp500,                  //MPS500 
        [MPModel.Tools.Enums.EnumDisplayName("MPCR")]
        Mp300Cr,     //MPS300 UNIVERSAL
        [MPModel.Tools.Enums.EnumDisplayName("MPCL")]
        Mp300Cl      //MPS300 COMPATIBLE
    }


    /// <summary>
    /// Classe permettant de stocker les trames venant du produit.
    /// </summary>
    public class CHeader
    {
        #region private var
        //TAILLE DES INFORMATIONS DANS LE HEADER D'UNE TRACE
        public const int ID_SIZE = 4;        //chaîne
        public const int MACHINE_SIZE = 32;  //chaîne
        public const int MVERSION_SIZE = 32; //chaîne
        public const int RFU_SIZE = 9;       //chaîne de bit

        #region H1
        /// <summary>
        /// MarshalAs sizes apply only to interop marshalling; the manual parsing and writing use
        /// SpyCallbackFunction's own size constants.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = ID_SIZE)]
        public string id;
        public ushort endian;
        public ushort version;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = MACHINE_SIZE)]
        public string machine;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = MVERSION_SIZE)]
        public string mversion;
        public ushort timebase;   //in ns
        /*pas de place reservé dans le buffer à ce niveau*/
        public uint divider;
        /*pas de place reservé dans le buffer à ce niveau*/
        public byte type;
        public byte protocol;
        #endregion

        #region H2
        /*pas de place reservé dans le buffer à ce niveau*/
        public uint nevents;
        #endregion

        #region H3 (pour MP300 et suivants)
        public ushort config;
        public ushort msk1, msk2, msk3;
        #endregion

        #region H4 (pour MP600 et suivants)
        public ushort Vcclow;
        public ushort Vcchigh;
        public ushort VIL;
        public ushort VIH;
        public uint FIcc;
        public byte PinState;
        public byte OneThreshold;
        public byte PinNumber;
        public byte SpySensitivity;
        #endregion

		#region H5 (pour MP600 et suivants version > 3)
		public uint RealEventsMask;

		public ushort SwpThreshold;
		public byte SwpState;

		public uint BurstDelay;
		
		[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = RFU_SIZE)]
        public byte[] rfu;	
		#endregion
        #endregion
        #region constructors
        /// <summary>
        /// Empty strings and an empty rfu let a header be written before anything is parsed;
        /// WriteHeaderToFile pads them with zeros.
        /// </summary>
        public CHeader()
        {
            id = String.Empty;
            machine = string.Empty;
            mversion = string.Empty;
            rfu = new byte[0];
        }
        #endregion
    }

    internal class MeasureRecord : EventRecord
    {
        public override void Init(SpyData data, ISpyCallbackFunction function)
        {
            // Fixes 4-byte samples with no swapping, so EventsNumber is Size/4 unless a caller
            // changes the flags after Init.
            base.Init(data, function);
            IsSwappedHeader = false;
            Is64BitsEvent = false;
        }
    }

    public class RfMeasureRecord : EventRecord
    {
        public uint HeaderExpectedEventsNumber { get; set; }
        public override void Init(SpyData data, ISpyCallbackFunction function)
        {
            base.Init(data, function);
            // Clears swapping; EventsNumber below counts 2-byte samples regardless of
            // Is64BitsEvent.
            IsSwappedHeader = false;
            Is64BitsEvent = false;
        }

        public override int EventsNumber
        {
            get { return Data.Size/2; }
        }

        public override void Write(BinaryWriter writer, ISpyCallbackFunction function)
        {
            if (writer == null)
                return;
            
            // Uses 16-bit swapping when the caller has set IsSwappedHeader.
            var newData = IsSwappedHeader ? function.SwapEvents16(Data.Datas, EventsNumber) : Data.Datas;
            if (function.SpyChars)
            {
                LastEventSpied = function.GetChars(newData);
            }

            Data.Write(writer, function);
            writer.Write(newData);
        }
    }
}
