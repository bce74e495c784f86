/*
 * Simulates one set-associative cache level with LRU replacement and counts hits, misses, loads,
 * evictions and write-backs. TouchMemory splits an address into a set number and the line's base
 * address, which is stored as the tag. It then looks the tag up, and evicts and fills as the
 * access type requires. TouchMemoryAndUpdateWastage wraps it: after an eviction it finds the
 * matching CacheLine, lets it settle its unused bytes, and charges them to the instruction that
 * loaded it. _LastLineEvicted carries the victim from the inner call to the wrapper, so it is
 * cleared before each call.
 */
using System.Collections.Generic;

namespace TraceDumpEngine
{
    class CpuCache : ICpuCache
    {
        /// <summary>
        /// Tag value for an empty way.
        /// </summary>
        internal const uint kInvalidLine = 0xFFFFFFFF;

        /// <summary>
        /// number of bytes in a unit that is transfered
        /// </summary>
        private uint _lineSize;
        private uint _numWays;
        private uint _numSets;
        private bool _writeAllocate;

        private uint _numCacheMisses;
        private uint _numCacheLoads;
        private uint _numDataMisses;
        private uint _numInstrMisses;
        private uint _numReadMisses;
        private uint _numWriteMisses;
        private uint _numCacheHits;
        private uint _numCacheEvictions;
        private uint _numWriteBacks;
        /// <summary>
        /// Base address of the line removed by the latest TouchMemory call, or kInvalidLine if none
        /// was removed.
        /// </summary>
        internal uint _LastLineEvicted;
        /// <summary>
        /// Per set and way, the base address of the held line, or kInvalidLine.
        /// </summary>
        private uint[,] _CacheTags;

        /// <summary>
        /// The LRU classes are used to determine the Way within the Set to replace
        /// when a new line is loaded into the cache.
        /// </summary>
        private LRU[] _LRUTags;
        /// <summary>
        /// Set of distinct line base addresses ever filled into this cache.
        /// </summary>
        internal Dictionary<uint, bool> LinesReferenced;

        internal CpuCache(uint lineSize, uint numWays, uint numSets, bool writeAllocate)
        {
            _lineSize = lineSize;
            _numWays = numWays;
            _numSets = numSets;
            _writeAllocate = writeAllocate;
            Reset();
        }

        private void Reset()
        {
            _numCacheMisses = 0;
            _numCacheLoads = 0;
            _numDataMisses = 0;
            _numInstrMisses = 0;
            _numReadMisses = 0;
            _numWriteMisses = 0;
            _numCacheHits = 0;
            _numCacheEvictions = 0;
            _numWriteBacks = 0;

            // Reset leaves every way empty and gives each set its own LRU tracker.
            _CacheTags = new uint[_numSets, _numWays];
            for(uint a = 0; a<_numSets;a++)
                for (uint i = 0; i < _numWays; i++)
                {
                    _CacheTags[a,i] = kInvalidLine;
                }

            _LRUTags = new LRU[_numSets];
            for (int i = 0; i < _numSets; i++)
            {
                _LRUTags[i] = new LRU(_numWays);
            }

            LinesReferenced = new Dictionary<uint, bool>();
        }

        /// <summary>
        /// Determines cache hits and misses for the given memory address, and updates
        /// the cache accordingly.
        /// </summary>
        ///
        internal bool TouchMemoryAndUpdateWastage(uint address, MemoryAccessCategory accessType, bool codeAccess, ref int cacheMisses, Dictionary<uint,CacheLine> dLines, uint dLineSize, bool isL2)
        {
            // Cleared first so that a call which evicts nothing does not report an earlier
            // eviction again.
            _LastLineEvicted = kInvalidLine;

            bool ret = TouchMemory(address, accessType, codeAccess, ref cacheMisses);
            if(_LastLineEvicted != kInvalidLine)
            {
                // The victim is stored as a base address, so dividing by the CacheLine size gives
                // its key in dLines.
                uint index = _LastLineEvicted / dLineSize;
                CacheLine line;
                if(dLines != null && dLines.TryGetValue(index, out line))
                {
                    bool lineWasDirty;
                    int wastedBytes = line.CacheLineFlushed(isL2, out lineWasDirty);
                    // Write-backs are counted only at L2, and only for lines with a byte written
                    // since they were loaded there.
                    if(isL2)
                    {
                        Instruction inst = line._fetchInstructionL2;
                        inst.AddL2WastedBandwidth(
                            wastedBytes);
			if(lineWasDirty)
				_numWriteBacks++;
                    }
                    else
                    {
                        Instruction inst = line._fetchInstructionL1;
                        inst.AddL1WastedBandwidth(
                            wastedBytes);
                    }
                }
            }
            return ret;
        }

        internal bool TouchMemory(uint address, MemoryAccessCategory accessCategory, bool codeAccess, ref int cacheMisses)
        {
            uint lineAddress = address / _lineSize;
            uint setNumber = lineAddress & (_numSets - 1);
            uint setAddress = lineAddress * _lineSize;
            return TouchMemory(setNumber, setAddress, accessCategory, codeAccess, ref cacheMisses);
        }

        internal bool TouchMemory(uint setNumber, uint lineAddress, MemoryAccessCategory accessCategory, bool codeAccess, ref int cacheMisses)
        {
            // Touch counts as a read and Zero as a write; both also count as touch, so a fill they
            // cause is not counted as a miss.
            bool read = (accessCategory == MemoryAccessCategory.Read || accessCategory == MemoryAccessCategory.Touch);
            bool write = (accessCategory == MemoryAccessCategory.Write || accessCategory == MemoryAccessCategory.Zero);
            bool touch = (accessCategory == MemoryAccessCategory.Touch || accessCategory == MemoryAccessCategory.Zero);
            uint found = _numWays; //; We initialize to an illegal value.
            uint way;
            for (way = 0; way < _numWays; way++)
            {
                if (_CacheTags[setNumber,way] == lineAddress)
                {
                    found = way;
                }
            }

            // Computed before any update, so it reflects the state before this access; only Read
            // and Touch can return true.
            bool wasReadHit = (read && (found != _numWays));

            // A flush only invalidates; it causes no fill, because Flush is neither a read nor a
            // write.
            if (accessCategory == MemoryAccessCategory.Flush)
            {
                //; Invalidate if the line was present.
                if (found != _numWays)
                {
                    _LastLineEvicted = _CacheTags[setNumber,found];
                    _CacheTags[setNumber,found] = kInvalidLine;
                    _numCacheEvictions++;
                }
            }

            //; If we read and there is a cache miss or we write and use write-allocate,
            //; we must add the requested to line to the cache;
            //; Read misses and write-allocate misses look the same when
            //; copying lines across.
            //;
            if (read || (write && _writeAllocate))
            {
                // Reached only for reads and for write-allocate writes; other writes skip filling,
                // hit counting and the LRU update.
                if (found == _numWays)
                {
                    LinesReferenced[lineAddress] = true;

                    // A Zero fill is recorded as referenced but is not counted as a load.
                    if (accessCategory != MemoryAccessCategory.Zero)
                    {
                        _numCacheLoads++;
                    }

                    //; "zero" or "touch" access work like cache hits.
                    if (!touch)
                    {
                        _numCacheMisses++;
                        cacheMisses++;
                        if (codeAccess)
                        {
                            _numInstrMisses++;
                        }
                        else
                        {
                            _numDataMisses++;
                        }
                        if (read)
                        {
                            _numReadMisses++;
                        }
                        if (write)
                        {
                            _numWriteMisses++;
                        }
                    }

                    //; Look for a free way, i.e. one containing INVALID_LINE.
                    for (way = 0; way < _numWays; way++)
                    {
                        // Any empty way is filled before a valid line is evicted; if several are
                        // empty, the last one scanned is used.
                        if (_CacheTags[setNumber,way] == kInvalidLine)
                        {
                            found = way;
                        }
                    }

                    //; No free way, replace the oldest one.
                    if (found == _numWays)
                    {
                        // With every way valid, the set's LRU tracker picks the victim and the
                        // eviction is counted.
                        found = _LRUTags[setNumber].GetLRUWay();
                        _numCacheEvictions++;
                    }

                    // When the filled way was empty this stores kInvalidLine, so the wrapper sees
                    // no eviction.
                    _LastLineEvicted = _CacheTags[setNumber,found];
                    _CacheTags[setNumber,found] = lineAddress;
                }
                else
                {
                    if (found != _numWays) //;Probably not needed.
                    {
                        _numCacheHits++;
                    }
                }
                //; Update the information on which way was accessed last.
                _LRUTags[setNumber].TouchWay(found);
            }

            return wasReadHit;
        }
        #region ICpuCache Members

        public uint NumCacheMisses
        {
            get { return _numCacheMisses; }
        }

        public uint NumCacheLoads
        {
            get { return _numCacheLoads; }
        }

        public uint NumDataMisses
        {
            get { return _numDataMisses; }
        }

        public uint NumInstrMisses
        {
            get { return _numInstrMisses; }
        }

        public uint NumReadMisses
        {
            get { return _numReadMisses; }
        }

        public uint NumWriteMisses
        {
            get { return _numWriteMisses; }
        }

        public uint NumCacheHits
        {
            get { return _numCacheHits; }
        }

        public uint NumCacheEvictions
        {
            get { return _numCacheEvictions; }
        }

        public uint NumWriteBacks
        {
            get { return _numWriteBacks; }
        }

        /// <summary>
        /// number of bytes in a unit that is transfered between cache and memory
        /// </summary>
        public uint LineSize
        {
            get { return _lineSize; }
        }

        /// <summary>
        /// Counts distinct lines, not fills; a line evicted and loaded again counts once.
        /// </summary>
        public int NumLinesReferenced
        {
            get { return LinesReferenced.Count; }
        }

        #endregion
    }
}
