/*
 * Holds the counters a trace reader updates as it steps through instructions, and wraps a native
 * decompression routine. Both counter arrays are indexed by enum values and sized from each enum's
 * Count member. The getters index into arrays that stay null until ReadInstructionResetCounts
 * allocates them, and that method also zeroes everything, so it serves as both initialisation and
 * reset. DmAPIs pins managed buffers so the native routine can read compressed bytes and write the
 * output in place.
 */
namespace TraceDumpEngine
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Collections.Generic;

    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
        Justification="Ignore.")]
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
        Justification = "Ignore.")]
    [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
        Justification = "Ignore.")]
    public class Statistics
    {
        /// <summary>
        /// Indexed by StatisticsCounter; TraceReader increments entries directly rather than
        /// through a method.
        /// </summary>
        internal uint[] _Counters;
        internal uint[] _MemoryAccessCounts;
        internal uint _InstructionsRead;
        internal IDictionary<string, int> SourceFiles = new Dictionary<string, int>();

        internal Statistics()
        {
        }

        /// <summary>
        /// Allocating new arrays zeroes every counter; the source file map is left as it is.
        /// </summary>
        internal void ReadInstructionResetCounts()
        {
            _MemoryAccessCounts = new uint[(int)TraceDumpEngine.MemoryAccessCategory.Count];
            _Counters = new uint[(int)TraceDumpEngine.StatisticsCounter.Count];
            _InstructionsRead = 0;
        }

        public uint GetMemoryAccessCounter(MemoryAccessCategory category)
        {
            return _MemoryAccessCounts[(int)category];
        }

        public uint GetCounter(StatisticsCounter counter)
        {
            return _Counters[(int)counter];
        }

        public uint InstructionsRead { get { return _InstructionsRead; } }
    }

    internal static class DmAPIs
    {
        /// <summary>
        /// Imported by ordinal rather than by exported name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("xbdm.dll", EntryPoint = "#2")]
        static extern private int DmBinaryDecompress(IntPtr bufferIn, Int32 sizeIn, IntPtr bufferOut, Int32 sizeOut);

        /// <summary>
        /// The size arguments are passed through as given, so callers supply sizes that fit the
        /// arrays.
        /// </summary>
        internal static unsafe int BinaryDecompress(byte[] src, int srcSize, byte[] dest, int destSize)
        {
            // fixed pins both arrays while native code holds the raw pointers, so the garbage
            // collector cannot move them mid-call.
            fixed (byte* srcPtr = src, destPtr = dest)
            {
                return DmBinaryDecompress((IntPtr)srcPtr, srcSize, (IntPtr)destPtr, destSize);
            }
        }
    }
}
