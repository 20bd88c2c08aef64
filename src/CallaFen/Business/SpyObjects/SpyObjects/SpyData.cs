/*
 * Wraps one raw spy record (type code, payload size and bytes) and writes its 5-byte prefix.
 */
using System.IO;
using CallaFen.Business.Enums;
using CallaFen.Business.Interfaces;

namespace CallaFen.Business.SpyObjects.SpyObjects
{
    /// <summary>
    /// This class is used to tansmit information between the target and the spy
    /// </summary>
    public class SpyData : SpyObject
    {
        public SpyData(int type, int size, byte[] datas)
        {
            // Codes outside ESpyDataType become Unknown, and DebugType keeps the raw value.
            if (System.Enum.IsDefined(typeof(ESpyDataType), type))
            {
                Type = (ESpyDataType)type;
            }
            else
            {
                Type = ESpyDataType.Unknown;
            }

            DebugType = type;
            Size = size;
            Datas = datas;
        }
        public int DebugType { get; set; }

        public ESpyDataType Type { get; set; }
        public int Size { get; set; }
        public byte[] Datas { get; set; }

        public override void Write(BinaryWriter writer, ISpyCallbackFunction function)
        {
            if (writer == null)
                return;

            // The prefix is one type byte followed by a 4-byte Size. The Size bytes copied at
            // offset 1 overwrite the type's upper bytes, so Header with Size 128 gives 02 80 00 00
            // 00 on a little-endian host. The payload is not written here.
            var type = (int)Type & 0xFF;
            var record = new byte[5];
            System.BitConverter.GetBytes(type).CopyTo(record, 0);
            System.BitConverter.GetBytes(Size).CopyTo(record, 1);
            writer.Write(record);
        }

        public override void Dispose()
        {
            Datas = null;
        }
    }
}
