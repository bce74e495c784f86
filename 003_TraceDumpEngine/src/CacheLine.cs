/*
 * Tracks one line-sized block of memory: which bytes have been touched, read or written, whether
 * the block is held in L1 and L2, how often it was loaded into each, and how many loaded bytes
 * went unused. TouchBytes records each access and marks the line as loaded. The cache model calls
 * CacheLineFlushed when it evicts the line; this adds the unused bytes to the wasted totals and
 * clears the per-level flags, so the next load starts fresh. SetAccessData separately counts
 * accesses per code address.
 */
using System;
using System.Collections.Generic;

namespace TraceDumpEngine
{
    public class CacheLine
    {
        /// <summary>
        /// Touched, Read and Written last for the line's lifetime; each Since flag is cleared when
        /// the line leaves the matching level.
        /// </summary>
        [Flags]
        public enum ByteUsage : byte
        {
            Touched = 0x0001,
            Read = 0x0002,
            Written = 0x0004,
            ReadSinceL1 = 0x0008,
            ReadSinceL2 = 0x0010,
            WrittenSinceL2 = 0x0020,
        }

        uint _cacheLoadsL1;
        uint _cacheLoadsL2;
        uint _bandwidthWastedL1;
        /// <summary>
        /// Instruction whose access last brought the line into each level; the cache model charges
        /// wasted bandwidth to it on eviction.
        /// </summary>
        internal Instruction _fetchInstructionL1;
        internal Instruction _fetchInstructionL2;
        bool inL1, inL2;
        uint _bandwidthWastedL2;
        uint _bytesPerCacheLine;
        bool _cacheable;
        ByteUsage[] _byteMask;

        uint _touchCount;
	/// <summary>
	/// Maps each code address that accessed the line to its number of accesses.
	/// </summary>
	IDictionary<uint, uint> _codeAddresses;
        uint _readCount;
        uint _writeCount;

        public uint CacheLoadsL1 { get { return _cacheLoadsL1; } }
        public uint CacheLoadsL2 { get { return _cacheLoadsL2; } }
        public uint BandwidthWastedL1 { get { return _bandwidthWastedL1 + LoadedBandwidthWastedL1; } }
        /// <summary>
        /// Bytes not yet read during the current L1 stay, e.g. a 64-byte line with 16 bytes read
        /// gives 48; 0 when not in L1, so BandwidthWastedL1 includes the stay still in progress.
        /// </summary>
        internal uint LoadedBandwidthWastedL1
        {
            get
            {
                if(inL1)
                {
                    return _bytesPerCacheLine - GetByteCountFromFlag(ByteUsage.ReadSinceL1);
                }
                else
                {
                    return 0;
                }
            }
        }
        public uint BandwidthWastedL2 { get { return _bandwidthWastedL2 + LoadedBandwidthWastedL2; } }
        internal uint LoadedBandwidthWastedL2
        {
            get
            {
                if(inL2)
                {
                    // At L2 a byte counts as used if it was either read or written since the load.
                    return _bytesPerCacheLine - GetByteCountFromFlag(ByteUsage.ReadSinceL2 | ByteUsage.WrittenSinceL2);
                }
                else
                {
                    return 0;
                }
            }
        }

        internal CacheLine(uint bytesPerLine, bool cacheable)
        {
            _bytesPerCacheLine = bytesPerLine;
            _cacheable = cacheable;

            _byteMask = new ByteUsage[_bytesPerCacheLine];
            _codeAddresses = new Dictionary<uint, uint>();
        }
        
        /// <summary>
        /// Returns the bytes left unused during the stay that just ended. For L2, a 64-byte line
        /// with 10 bytes read and 6 other bytes written gives 48, and any written byte sets
        /// wasDirty. Only that level's Since flags are cleared, so lifetime flags and the other
        /// level's state survive.
        /// </summary>
        internal int CacheLineFlushed(bool isL2, out bool wasDirty)
        {
            ByteUsage key = ByteUsage.ReadSinceL1;
	    wasDirty = false;
            uint wastedBytes;
            if(isL2)
            {
                key = ByteUsage.ReadSinceL2 | ByteUsage.WrittenSinceL2;
                wastedBytes = (_bytesPerCacheLine - GetByteCountFromFlag(key));
		if(GetByteCountFromFlag(ByteUsage.WrittenSinceL2) > 0)
				wasDirty = true;
                _bandwidthWastedL2 += wastedBytes;
                inL2 = false;
            }
            else
            {
                wastedBytes = (_bytesPerCacheLine - GetByteCountFromFlag(key));
                _bandwidthWastedL1 += wastedBytes;
                inL1 = false;
            }
            key = ~key;
            for (int i = 0; i < _bytesPerCacheLine; i++)
            {
                _byteMask[i] &= key;
            }

            return (int)wastedBytes;
        }

        internal void TouchBytes(uint index, uint count, MemoryAccessCategory accessCategory, Instruction instance)
        {
            _touchCount++;
            // Clamp so the access cannot run past the line; e.g. index 60 and count 8 in a 64-byte
            // line become count 4.
            if(index+count>_bytesPerCacheLine)
            {
                count = _bytesPerCacheLine - index;
            }
            for (uint i = 0; i < count; i++)
            {
                ByteUsage flag = ByteUsage.Touched;
                // Categories other than Read and Write set only Touched, so they never count as
                // use when wasted bandwidth is computed.
                if(accessCategory == MemoryAccessCategory.Read)
                {
                    flag |= ByteUsage.Read | ByteUsage.ReadSinceL1 | ByteUsage.ReadSinceL2;
                }
                else if(accessCategory == MemoryAccessCategory.Write)
                {
                    flag |= ByteUsage.Written | ByteUsage.WrittenSinceL2;
                }
                _byteMask[index + i] |= flag;
            }
            switch (accessCategory)
            {
                case MemoryAccessCategory.Read:
                case MemoryAccessCategory.Touch:
                    // Reads bring the line into both levels, counting a load and recording the
                    // instruction only at a level where it was absent; non-cacheable lines are
                    // never marked as loaded.
                    if(_cacheable)
                    {
                        if(!inL2)
			{
				_fetchInstructionL2 = instance;
                            _cacheLoadsL2++;
			}
                        if(!inL1)
			{
				_fetchInstructionL1 = instance;
                            _cacheLoadsL1++;
			}
                        inL1 = inL2 = true;
                    }
                    break;
                case MemoryAccessCategory.Write:
                case MemoryAccessCategory.Zero:
                    // Writes and zero fills bring the line into L2 only and leave L1 state
                    // unchanged.
                    if(_cacheable)
                    {
                        if(!inL2)
			{
				_fetchInstructionL2 = instance;
	                        _cacheLoadsL2++;
			}
                        inL2 = true;
                    }
                    break;
                case MemoryAccessCategory.None:
                case MemoryAccessCategory.Flush:
                default:
                    break;
            }
        }

        public bool Cacheable
        {
            get { return _cacheable; }
        }

	public uint MinAddress
        {
            get 
	    {
		// Each CodeAddresses get builds a sorted copy, so the first key is the lowest address; 0
		// when none is recorded.
		var list = CodeAddresses;

		if(CodeAddresses.Count == 0)
			return 0;

		return list.Keys[0];
	    }

        }

        public uint MaxAddress
        {
            get 
	    {
		var list = CodeAddresses;
		if(CodeAddresses.Count == 0)
			return 0;

		return list.Keys[list.Count - 1];
	    }
        }

        public System.Collections.Generic.SortedList<uint, uint> CodeAddresses
        {
            get 
	    {
		// A fresh copy on each call, ordered by code address; changing it does not affect the
		// line.
		System.Collections.Generic.SortedList<uint, uint> sortOrder = new System.Collections.Generic.SortedList<uint, uint>();

		foreach (var pair in _codeAddresses)
		{
			sortOrder[pair.Key] = pair.Value;
		}
		return sortOrder; 
	    }
        }

        public uint ReadCount
        {
            get {return _readCount; }
        }

        public uint WriteCount
        {
            get { return _writeCount; }
        }

        internal void SetAccessData(uint codeAddress, MemoryAccessCategory accessType)
        {
            if(accessType == MemoryAccessCategory.Read)
            {
                _readCount++;
            }
            if(accessType == MemoryAccessCategory.Write)
            {
                _writeCount++;
            }
            uint old;

            // A missing key leaves old at 0, so the first access stores 1.
            _codeAddresses.TryGetValue(codeAddress, out old);
            _codeAddresses[codeAddress] = old + 1;
        }

        public ByteUsage[] GetRawData()
        {
            // Copy, so callers cannot alter the internal flags.
            ByteUsage[] ret = new ByteUsage[_byteMask.Length];
            for (int i = 0; i < _byteMask.Length; i++)
            {
                ret[i] = _byteMask[i];
            }
            return ret;
        }

        public uint GetBytesTouchedCount()
        {
            return GetByteCountFromFlag(ByteUsage.Touched);
        }

        public uint GetBytesReadCount()
        {
            return GetByteCountFromFlag(ByteUsage.Read);
        }

        public uint GetBytesWrittenCount()
        {
            return GetByteCountFromFlag(ByteUsage.Written);
        }

        /// <summary>
        /// Counts bytes that carry any of the bits in flag, so with combined flags each byte is
        /// counted once.
        /// </summary>
        private uint GetByteCountFromFlag(ByteUsage flag)
        {
            uint count = 0;
            for (uint i = 0; i < _bytesPerCacheLine; i++)
            {
                if((_byteMask[i] & flag)!=0)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
