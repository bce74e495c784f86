using System;

namespace TraceDumpEngine
{
    /// <summary>
    /// Describes the cache-line usage of an instruction.
    /// </summary>
    public struct CachelineUsage
    {
        /// <summary>
        /// Count of cache lines that were used by the instruction.
        /// </summary>
        private UInt32 _CacheLinesUsed;

        /// <summary>
        /// Count of bytes used by the instruction.
        /// </summary>
        private UInt32 _BytesUsed;

        /// <summary>
        /// Creates a new cache-line usage structure.
        /// </summary>
        /// <param name="cacheLinesUsed">number of cache lines used by the instruction</param>
        /// <param name="bytesUsed">bytes of data cache lines this instruction used</param>
        internal CachelineUsage(UInt32 cacheLinesUsed, UInt32 bytesUsed)
        {
            _CacheLinesUsed = cacheLinesUsed;
            _BytesUsed = bytesUsed;
        }

        /// <summary>
        /// Count of cachelines this instruction used.
        /// </summary>
        public UInt32 CacheLinesUsed
        {
            get { return _CacheLinesUsed; }
        }

        /// <summary>
        /// Count of bytes this instruction used.
        /// </summary>
        public UInt32 BytesUsed
        {
            get { return _BytesUsed; }
        }
    }
}
