// Stand-in for the maker's AlroLix library (conversions, extension methods, tasks):
// only the members that CallaFen calls. The USB part is in LibUsbDotNet.cs.
using System;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;

namespace AlroLix.Conversions
{
    /// <summary>
    /// Byte swaps (big-endian to little-endian and back).
    /// </summary>
    public static class CHexTools
    {
        public static ushort Swap(ushort value)
        {
            return BinaryPrimitives.ReverseEndianness(value);
        }

        public static uint Swap(uint value)
        {
            return BinaryPrimitives.ReverseEndianness(value);
        }

        public static short SwapInt16(short value)
        {
            return BinaryPrimitives.ReverseEndianness(value);
        }

        public static uint SwapInt32(uint value)
        {
            return BinaryPrimitives.ReverseEndianness(value);
        }

        public static ulong SwapInt64(ulong value)
        {
            return BinaryPrimitives.ReverseEndianness(value);
        }
    }
}

namespace AlroLix.Tools.ExtensionMethods
{
    public static class ObjectExtensions
    {
        public static T Cast<T>(this object value)
        {
            return (T)value;
        }
    }
}

namespace AlroLix.Tools.Wpf
{
    public static class TaskFactoryHelper
    {
        /// <summary>
        /// Starts the action on a thread of its own: the callers block (accept, read, wait for a client).
        /// </summary>
        public static Task StartNew(Action action)
        {
            return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }
}
