/*
 * Contract for the helpers that turn raw spy chunks into a trace file: the record dispatcher
 * ToCallbackFunction; header parsing, swapping and writing; swapping of 16-, 32- and 64-bit event
 * arrays; and decoding characters from events. SpyChars turns that decoding on, and LastEventSpied
 * holds its latest result.
 */
using System.IO;
using MPSDK.Tools;
using CallaFen.Business.SpyObjects.SpyObjects;

namespace CallaFen.Business.Interfaces
{
    public interface ISpyCallbackFunction
    {
        bool SpyChars { get; set; }
        CCharEvent[] LastEventSpied { get; set; }

        void ToCallbackFunction(uint dataType,uint size,byte[] data, BinaryWriter writer);
        byte[] SwapEvents(byte[] data, int eventsNumber, bool is64BitsFile);
        CCharEvent[] GetChars(byte[] eventsSpied);
        void CopyBytesToHeader(CHeader header, byte[] source);
        void WriteHeaderToFile(CHeader headerToWrite, BinaryWriter writer);
        string CopyString(byte[] bytes, int index, int count);
        void SwapHeader(CHeader headerToSwap);
        byte[] SwapEvents32(byte[] data, int eventsNumber);
        byte[] SwapEvents64(byte[] data, int eventsNumber);
        byte[] SwapEvents16(byte[] data, int eventsNumber);
    }
}
