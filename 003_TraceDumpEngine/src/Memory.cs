using System;
using System.Collections.Generic;
using System.Collections;

namespace TraceDumpEngine
{
    /// <summary>
    /// Processes memory accesses in the trace
    /// </summary>
    public class Memory
    {
        //Specific memory features
        /// <summary>
        /// Memory features that may be disabled
        /// </summary>
        public enum Features
        {
            /// <summary>
            /// Cachlines and bytes touched per line
            /// </summary>
            CacheLineUsage,
            /// <summary>
            /// TLB and (i|d)Erat misses
            /// </summary>
            TlbAndErats,
            /// <summary>
            /// Load Hit Stores
            /// </summary>
            LoadHitStores,
            /// <summary>
            /// Used to determine size of array
            /// </summary>
            Count
        }

        private bool[] _EnabledFeatures;

        /// <summary>
        /// Disables a specific memory feature.  This is for performance.
        /// </summary>
        /// <param name="featureId">The feature ID to disable</param>
        public void DisableFeature(Features featureId)
        {
            _EnabledFeatures[(int)featureId] = false;

            switch (featureId)
            {
                case Features.CacheLineUsage:
                    _dLines.Clear();
                    _iLines.Clear();
                    break;
            }
        }

        /// <summary>
        /// Cache types accessible via an index
        /// </summary>
        public enum CacheTypes
        {
            /// <summary>
            /// Common L2 cache
            /// </summary>
            L2Cache,
            /// <summary>
            /// L1 data cache
            /// </summary>
            L1dCache,
            /// <summary>
            /// L1 instruction cache
            /// </summary>
            L1iCache,
            /// <summary>
            /// Data Erat
            /// </summary>
            dErat,
            /// <summary>
            /// Instruction Erat
            /// </summary>
            iErat,
            /// <summary>
            /// Used to determine size of array
            /// </summary>
            Count
        }

        /// <summary>
        /// Cycle detail about a cache line
        /// </summary>
        private CpuCache _L2Cache;
        /// <summary>
        /// Cycle detail about a cache line
        /// </summary>
        private CpuCache _L1iCache;
        /// <summary>
        /// Cycle detail about a cache line
        /// </summary>
        private CpuCache _L1dCache;
        /// <summary>
        /// Cycle detail about a cache line
        /// </summary>
        private CpuCache _iErat;
        /// <summary>
        /// Cycle detail about a cache line
        /// </summary>
        private CpuCache _dErat;
        /// <summary>
        /// Cycle detail about a cache line
        /// </summary>
        private CpuCache _Tlb;

        /// <summary>
        /// Common L2 cache
        /// </summary>
        public ICpuCache L2Cache
        {
            get { return _L2Cache; }
        }
        /// <summary>
        /// L1 instruction cache
        /// </summary>
        public ICpuCache L1iCache
        {
            get { return _L1iCache; }
        }
        /// <summary>
        /// L1 data cache
        /// </summary>
        public ICpuCache L1dCache
        {
            get { return _L1dCache; }
        }
        /// <summary>
        /// Instruction Erat
        /// </summary>
        public ICpuCache iErat
        {
            get { return _iErat; }
        }
        /// <summary>
        /// dErat
        /// </summary>
        public ICpuCache dErat
        {
            get { return _dErat; }
        }
        /// <summary>
        /// TLB
        /// </summary>
        public ICpuCache Tlb
        {
            get { return _Tlb; }
        }

        /// <summary>
        /// Hashed Data lines
        /// </summary>
        private Dictionary<uint, CacheLine> _dLines;
        
        /// <summary>
        /// Hashed Instruction lines
        /// </summary>
        private Dictionary<uint, CacheLine> _iLines;

        /// <summary>
        /// Hashed Data lines only available via public property
        /// </summary>
        public Dictionary<uint, CacheLine> dLines { get { return _dLines; } }
        /// <summary>
        /// Hashed Instruction lines only available via public property
        /// </summary>
        public Dictionary<uint, CacheLine> iLines { get { return _iLines; } }

        /// <summary>
        /// Hashed list of data addresses referenced only available via public property
        /// </summary>
        public Dictionary<uint, bool> DataAddressesReferenced { get { return _DataAddressesReferenced; } }

        /// <summary>
        /// Hashed list of data addresses referenced
        /// </summary>
        private Dictionary<uint,bool> _DataAddressesReferenced;

        /// <summary>
        /// The number of non cached reads
        /// </summary>
        private uint _nonCachedReads;
        /// <summary>
        /// Non cached reads available via public accessor
        /// </summary>
        public uint NonCachedReads { get { return _nonCachedReads; } }
        /// <summary>
        /// The number of bytes that were not cached
        /// </summary>
        private uint _nonCachedTraffic;
        /// <summary>
        /// Non cached traffic available via public accessor
        /// </summary>
        public uint NonCachedTraffic { get { return _nonCachedTraffic; } }

        /// <summary>
        /// Hashed list of 4KB data pages referenced
        /// </summary>
        private Dictionary<uint, bool> _PagesReferenced4KB;
        /// <summary>
        /// Hashed list of 64KB data pages referenced
        /// </summary>
        private Dictionary<uint, bool> _PagesReferenced64KB;
        /// <summary>
        /// Hashed list of 16MB data pages referenced
        /// </summary>
        private Dictionary<uint, bool> _PagesReferenced16MB;

        /// <summary>
        /// Hashed list of 4KB data pages referenced only available via public property
        /// </summary>
        public Dictionary<uint, bool> PagesReferenced4KB { get { return _PagesReferenced4KB; } }
        /// <summary>
        /// Hashed list of 64KB data pages referenced only available via public property
        /// </summary>
        public Dictionary<uint, bool> PagesReferenced64KB { get { return _PagesReferenced64KB; } }
        /// <summary>
        /// Hashed list of 16MB data pages referenced only available via public property
        /// </summary>
        public Dictionary<uint, bool> PagesReferenced16MB { get { return _PagesReferenced16MB; } }

        /// <summary>
        /// Hashed list of 32byte aligned reservation addresses for store conditional
        /// </summary>
        private Dictionary<uint, bool> _StwcxAddresses;
        /// <summary>
        /// Hashed list of 32byte aligned reservation addresses for store conditional
        /// </summary>
        public Dictionary<uint, bool> StwcxAddresses { get { return _StwcxAddresses; } }

        /// <summary>
        /// Load Hit Stores we have ever encountered.
        /// </summary>
        private uint _LoadHitStoreCount;

        /// <summary>
        /// Load Hit Stores we have ever encountered.
        /// Read only via LoadHitStoreCount
        /// </summary>
        public uint LoadHitStoreCount { get { return _LoadHitStoreCount; } }

        internal Dictionary<uint, WriteRecord> _Writes;

        private Dictionary<uint, LoadHitStoreInfo> _LoadHitStores;
        public Dictionary<uint, LoadHitStoreInfo> LoadHitStores { get { return _LoadHitStores; } }

        /// <summary>
        /// Protection flags list used along with this class to contain info about
        /// attributes of memory in the view.
        /// </summary>
        private IDictionary<uint, MemoryProtections> _ProtectionFlags;

        /// <summary>
        /// Sets the size of one of the memory caches.  All cache defaults are set for a BigBen CPU
        /// </summary>
        /// <param name="cacheType">The type of cache you are going to set the size of</param>
        /// <param name="lineSize">Size to set the cache line</param>
        /// <param name="numWays">Number of ways(associative ways)</param>
        /// <param name="numSets">Number of sets</param>
        /// <returns>True for set attempt successful.</returns>
        public bool SetCacheSize(CacheTypes cacheType, uint lineSize, uint numWays, uint numSets)
        {
            bool writeback = true;

            //L1 caches are never writeback
            if (cacheType == CacheTypes.L1dCache || cacheType == CacheTypes.L1iCache)
                writeback = false;

            //0 size caches are invalid
            if (lineSize < 1 || numWays < 1 || numSets < 1)
                return false;

            //Caches sizes need to be happened on powers of 2 and 32 bit aligned for now
            if ((lineSize & (lineSize - 1)) != 0 || (numWays & (numWays - 1)) != 0 || (numSets & (numSets - 1)) != 0)
                return false;

            //Caches sizes need to be happened on powers of 2 and 32bit aligned for now
            if (lineSize < 4)
                return false;

            CpuCache cache = new CpuCache(lineSize,numWays,numSets, writeback);

            //Easily set the cache
            switch (cacheType)
            {
                case CacheTypes.L2Cache: _L2Cache = cache; break;
                case CacheTypes.L1dCache: _L1dCache = cache; break;
                case CacheTypes.L1iCache: _L1iCache = cache; break;
                case CacheTypes.dErat: _dErat = cache; break;
                case CacheTypes.iErat: _iErat = cache; break;
            }

            return true;
        }

        /// <summary>
        /// Gets the flags of the page that contains this address
        /// </summary>
        /// <param name="dataAddress">the data address to get the page attributes for</param>
        /// <returns>The flags for that page</returns>
        public MemoryProtections GetCacheableFlags(uint dataAddress)
        {
            uint page = dataAddress / 0x1000;
            MemoryProtections flags;
            _ProtectionFlags.TryGetValue(page, out flags);
            return flags;
        }

        /// <summary>
        /// Determines if a particular memory location is cacheable
        /// </summary>
        /// <param name="dataAddress">the data address to get the page attributes for</param>
        /// <returns>True if the page has no protection flags entry</returns>
        public bool IsCacheable(uint dataAddress)
        {
            return !_ProtectionFlags.ContainsKey(dataAddress / 0x1000);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="protectionFlags">The protection flags</param>
        public Memory(IDictionary<uint,MemoryProtections> protectionFlags)
        {
            _ProtectionFlags = protectionFlags;
            _dLines = new Dictionary<uint, CacheLine>();
            _iLines = new Dictionary<uint, CacheLine>();
            
            //Setup the caches
            //Instruction cache information
            _L1iCache = new CpuCache(0x80, 2, 128, false);

            //http://www.lostcircuits.com/cpu/xbox360_2/12.shtml
            //Data cache information
            // The L1 cache is a 32KB, write-through block that is broken up into 128-byte lines. It is a four-way, set-associate cache and oper0ates at a 4:1 bus ratio:
            _L1dCache = new CpuCache(128, 4, 64, false);
           
            //L2 cache information
            _L2Cache = new CpuCache(0x80, 8, 1024, true);

            //Setup the EReats
            //_erat2 = 128 entries
            _iErat = new CpuCache(4096, 2, cacheLinesPerLine, true);

            //erat3 = 128 entries
            _dErat = new CpuCache(4096, 2, cacheLinesPerLine, true);

            //TLB = 256 entries
            _Tlb = new CpuCache(1,4,256, true);

            _DataAddressesReferenced = new Dictionary<uint, bool>();
            _PagesReferenced4KB = new Dictionary<uint, bool>();
            _PagesReferenced64KB = new Dictionary<uint, bool>();
            _PagesReferenced16MB = new Dictionary<uint, bool>();
            _StwcxAddresses = new Dictionary<uint, bool>();
            _Writes = new Dictionary<uint, WriteRecord>();
            _LoadHitStores = new Dictionary<uint, LoadHitStoreInfo>();

            _EnabledFeatures = new bool[(int)Features.Count];
            for (int i = 0; i < (int)Features.Count; i++)
                _EnabledFeatures[i] = true;

            _LastWriteCombinedEndAddresses = new uint[2];
        }

        internal const uint cacheLinesPerLine = 0x20;

        /// <summary>
        /// Adds cache line usage for data or instructions
        /// </summary>
        /// <param name="lineType">The data or instruction array</param>
        /// <param name="address">Memory location being accessed</param>
        /// <param name="count">Number of bytes accessed</param>
        /// <param name="instance">Instance we are updating</param>
        /// <param name="accessType">The type of memory access</param>
        private void AddPartialMemoryAccess(Dictionary<uint, CacheLine> lineType,uint address, uint count, Instruction instance, MemoryAccessCategory accessType, bool cacheable)
        {
            uint cacheLineSizeLogBase2 = _L2Cache.LineSize;

            uint hashLine = address / cacheLineSizeLogBase2;

            CacheLine cacheLine;

            //Try to get an existing one and if there isnt one create it
            if (!lineType.TryGetValue(hashLine, out cacheLine))
            {
                cacheLine = new CacheLine(cacheLineSizeLogBase2, cacheable);
                lineType.Add(hashLine, cacheLine);
            }

            //Touch all bytes used
            cacheLine.TouchBytes(address & (cacheLineSizeLogBase2 - 1), count, accessType, instance);

            //Set the address of the first use of the cacheLine
            cacheLine.SetAccessData(instance._Address, accessType);
        }

        /// <summary>
        /// Get the total cache usage
        /// </summary>
        /// <param name="cacheableOnly">Next Property</param>
        ///<param name="lines">The lines to count</param>
        /// <returns>Cache usage struct</returns>
        static private CachelineUsage GetCacheUsage(Dictionary<uint, CacheLine> lines, bool cacheableOnly)
        {
            uint totalTouched = 0;
            uint cacheLinesTouched = 0;
            foreach (uint i in lines.Keys)
            {
                if (!cacheableOnly || lines[i].Cacheable)
                {
                    cacheLinesTouched++;

                    //update our total count of bytes touched in all cachelines
                    totalTouched += lines[i].GetBytesTouchedCount();
                }
            }

            return new CachelineUsage(cacheLinesTouched, totalTouched);
        }
        /// <summary>
        /// Get the total DATA cache usage
        /// </summary>
        /// <param name="cacheableOnly">if true we will exclude no cache:0 write combined:0,1:0,0,1</param>
        /// <returns>Cache usage</returns>
        public CachelineUsage GetDataCacheUsage(bool cacheableOnly)
        {
            return GetCacheUsage(_dLines, cacheableOnly);
        }
        /// <summary>
        /// Get the total INSTRUCTION cache usage
        /// </summary>
        /// <returns>Totals for cache usage</returns>
        public CachelineUsage GetInstructionCacheUsage()
        {
            return GetCacheUsage(_iLines, true);
        }

        public uint GetCachelineByteCount(uint address)
        {
            CacheLine cacheLine;
            uint hashLine = address / _L2Cache.LineSize;
            if (_dLines.TryGetValue(hashLine, out cacheLine))
            {
                return cacheLine.GetBytesTouchedCount();
            }
            return 0;
        }

        /// <summary>
        /// Gets the cacheline associated with a specified address
        /// </summary>
        /// <param name="address">The original address</param>
        /// <returns>The cacheline if it exists, null otherwise</returns>
        public CacheLine GetCachelineByAddress(uint address)
        {
            // Calculate the cache-line address for this address
            uint cacheLineSizeLogBase2 = _L2Cache.LineSize;
            uint hashLine = address / cacheLineSizeLogBase2;

            // Try to get the line
            CacheLine cacheLine;

            // Return the cache line, or null if this address's line hasn't been accessed
            if (_dLines.TryGetValue(hashLine, out cacheLine))
            {
                return cacheLine;
            }

            return null;
        }

        /// <summary>
        /// Adds to the hashed lists of pages used per tlb page size
        /// </summary>
        /// <param name="address">Address to process</param>
        /// <param name="codeAccess">True if this access was a code access</param>
        private void AddTLBUsage(uint address, bool codeAccess, ref int tlbMisses)
        {
            //calculate the tlb page size based on the effective address
            uint pageSize = PageTypes.GetTlbPageSize(address);

            //Calculate a hash dictionary key to use in the array of used code pages
            uint hashDictionary = address / pageSize;

            uint cacheIndex = 0;

            //Based on page size we will use different bits to calculate the TLB page we will be using
            switch (pageSize)
            {
                //Set the dictionary key for TLB index calculation
                case 0x1000: _PagesReferenced4KB[hashDictionary] = true;
                    uint set4KB =(address / 0x1000) & 0xFFFF;
                    cacheIndex = ((set4KB  & 0xF000) >> 8) ^ (set4KB & 0xFF);
                    break;
                case 0x10000: _PagesReferenced64KB[hashDictionary] = true;
                    uint set64KB = (address / 0x10000) & 0xFFF;
                    cacheIndex = ((set64KB & 0xF00) >> 4) ^ (set64KB & 0xFF);
                    break;
                case 0x1000000: _PagesReferenced16MB[hashDictionary] = true;
                    cacheIndex = (address / 0x1000000) & 0xFF;
                    break;
                default:break;
            }

            _Tlb.TouchMemory(cacheIndex, address & ~(pageSize - 1), MemoryAccessCategory.Read, codeAccess, ref tlbMisses);
        }

        /// <summary>
        /// process LHS
        /// </summary>
        /// <param name="dataAddress">data address</param>
        /// <param name="dataSize">data size</param>
        /// <param name="accessType">memory access type</param>
        /// <param name="instructionAddress">instruciton address value</param>
        /// <param name="instructionCount">instruction trace quantum count</param>
        private void ProcessLHS(uint dataAddress, uint dataSize, MemoryAccessCategory accessType, uint instructionAddress, uint instructionCount)
        {
            if (!_EnabledFeatures[(int)Features.LoadHitStores])
                return;

            if (accessType == MemoryAccessCategory.Write)
            {
                uint alignedDataAddress = dataAddress & 0xFFFFFFFC;
                uint lastAlignedDataAddress = ((dataAddress + dataSize) - 1) & 0xFFFFFFFC;

                for (uint curDataAddress = alignedDataAddress; curDataAddress <= lastAlignedDataAddress; curDataAddress += 4)
                    _Writes[curDataAddress & 0xFFF] = new WriteRecord(instructionCount, instructionAddress, curDataAddress);
            }

            if (accessType == MemoryAccessCategory.Read)
            {
                uint alignedDataAddress = dataAddress & 0xFFFFFFFC;
                uint lastAlignedDataAddress = ((dataAddress + dataSize) - 1) & 0xFFFFFFFC;

                for (uint curDataAddress = alignedDataAddress; curDataAddress <= lastAlignedDataAddress; curDataAddress += 4)
                {
                    WriteRecord record;

                    if (!_Writes.TryGetValue(curDataAddress & 0xFFF, out record))
                        continue;

                    uint instructionsExecutedBetween = (instructionCount - 1 - record.InstructionsRead) * 2;
                    if (instructionsExecutedBetween <= 39)
                    {
                        _LoadHitStoreCount++;
                        uint costIncludingAlias = 45 - instructionsExecutedBetween;

                        LoadHitStoreInfo loadHitStore;

                        if (!_LoadHitStores.TryGetValue(instructionAddress, out loadHitStore))
                        {
                            loadHitStore = new LoadHitStoreInfo(costIncludingAlias);
                            _LoadHitStores[instructionAddress] = loadHitStore;
                        }
                        else
                        {
                            loadHitStore._Count++;
                            loadHitStore.Cost += costIncludingAlias;
                        }

                        uint writeAddress = record.DataAddress & 0xFFFFFFFC;
                        if (curDataAddress != writeAddress ) {
                            loadHitStore._AliasedCount++;
                        }

                        loadHitStore.LastDataAddress = dataAddress;
                        loadHitStore._WriteAddresses.AddReference(record.InstAddress);

                        _Writes.Clear();

                        return ;
                    }
                }
            }
        }

        /// <summary>
        /// Adds memory access for used cache line counting
        /// </summary>
        /// <param name="instruction">The instruction that made this access</param>
        public void AddCodeMemoryAccess(Instruction instruction)
        {
            uint instructionAddress = instruction._Address;
            
            //Ignore instructions that wrapped at 0xFFFFFFFF
            if (instructionAddress == 0xFFFFFFFC)
                return;

            //Always cacheable
            bool cacheable = true;

            //This can span at most 8 cache lines

            //We calculate a hash key for the hash dictionary
            uint address = instructionAddress;

            //Instructions always have 4 bytes each
            uint dataSize = 4;

            MemoryAccessCategory memoryAccessCategory = MemoryAccessCategory.Read;

            //Do erat usage if the featuer is on
            if (_EnabledFeatures[(int)Features.TlbAndErats])
            {
                //Check instruction erat because this is an instruction
                if (!_iErat.TouchMemory(address, memoryAccessCategory, cacheable, ref instruction._iEratMisses))
                {
                    //Hit a new tlb page, lets update this information
                    //Only access the tlb until we are done with this cacheline
                    AddTLBUsage(address, cacheable, ref instruction._TlbMisses);
                }
            }

            if (!_L1iCache.TouchMemory(address, memoryAccessCategory, cacheable, ref instruction._L1iMisses))
            {
                _L2Cache.TouchMemoryAndUpdateWastage(address, memoryAccessCategory, cacheable, ref instruction._L2iMisses, _dLines, _L2Cache.LineSize, true);
            }

            //Again always cacheable so void if the feature isnt on
            if (_EnabledFeatures[(int)Features.CacheLineUsage])
            {
                AddPartialMemoryAccess(_iLines, address, dataSize, instruction, memoryAccessCategory, cacheable);
            }
        }

        /// <summary>
        /// Count uncached reads
        /// </summary>
        /// <param name="address"></param>
        /// <param name="dataSize"></param>
        /// <param name="memAccessCategory"></param>
        /// <param name="memFlags"></param>
        /// <param name="InstructionsRead"></param>
        /// <param name="instructionInst"></param>
        private void ProcessUncached(uint address, uint dataSize, MemoryAccessCategory memAccessCategory, MemoryProtections memFlags, uint InstructionsRead, Instruction instructionInst)
        {
            //Uncached traffic generated by writes should be the same as for reads, since they are not allowed in parallel.

            if ((memFlags & (MemoryProtections.PAGE_NOCACHE | MemoryProtections.PAGE_WRITECOMBINE)) != 0)
            {
                _nonCachedTraffic += dataSize;
            }

            if ((memAccessCategory == MemoryAccessCategory.Read) && (((memFlags & (MemoryProtections.PAGE_NOCACHE | MemoryProtections.PAGE_WRITECOMBINE)) != 0)))
            {
                       

                //increment the total for uncached reads
                _nonCachedReads++;

                //Increment the current instructions uncached reads
                instructionInst.AddUncachedRead();
            }

            if (memAccessCategory == MemoryAccessCategory.Write)
            {
                if ((memFlags & MemoryProtections.PAGE_NOCACHE) != 0)
                {
                    //Uncached writes are defined as ones that cause system bus transactions to occur each time
                    //(that is, the write is committed to memory each time)

                    //Increment the current instructions uncached writes
                    instructionInst.AddUncachedWrite();
                }
                else if ((memFlags & MemoryProtections.PAGE_WRITECOMBINE) != 0) 
                {
                    //http://www.extremetech.com/article2/0,2845,1753596,00.asp 
                    //Most applications will only write-combine if we are writing 32-128 bytes of continguous data
                    bool writeCombined =false;

                    if (dataSize >= 4)
                    {
                        //http://research.scea.com/scea_shared/presentations/analysis-tools-for-ps3-optimisation.pdf
                        //To write combine when your address = last write address and
                        //your address is within 64 bytes of a cacheline boundary


                        if (_LastWriteCombinedEndAddresses[0] == address)
                        {
                            _LastWriteCombinedEntry = 0;
                        }
                        else if (_LastWriteCombinedEndAddresses[1] == address)
                        {
                            _LastWriteCombinedEntry = 1;
                        }
                        else
                        {
                            uint page = address & ~(64u-1);

                            if ((_LastWriteCombinedEndAddresses[0] & ~(64u-1)) == page)
                            {
                                writeCombined = true;
                                _LastWriteCombinedEntry = 0;
                            }
                            else if ((_LastWriteCombinedEndAddresses[1] & ~(64u-1)) == page)
                            {
                                writeCombined = true;
                                _LastWriteCombinedEntry = 1;
                            }
                            else if (_LastWriteCombinedEndAddresses[0] == 0)
                            {
                                _LastWriteCombinedEntry = 0;
                            }
                            else if (_LastWriteCombinedEndAddresses[1] == 0)
                            {
                                _LastWriteCombinedEntry = 1;
                            }
                            else
                            {
                                _LastWriteCombinedEntry = 1 - _LastWriteCombinedEntry;
                                writeCombined = true;
                            }
                        }

                        _LastWriteCombinedEndAddresses[_LastWriteCombinedEntry] = address + dataSize;
                    }
                    else
                    {
                        //Writes smaller than 4 bytes always break write combining
                        writeCombined = true;
                        _LastWriteCombinedEntry = 1 - _LastWriteCombinedEntry;
                        _LastWriteCombinedEndAddresses[_LastWriteCombinedEntry] = 0;
                    }

                    if (writeCombined)
                    {
                        uint Distance = (InstructionsRead - 1 - _LastWriteCombinedInstNumber) * 3;

                        uint PenaltyCost = 5;

                        if (Distance < 103)
                            PenaltyCost = (MaxBadWriteCombinedCost - Distance);

                        //http://research.scea.com/scea_shared/presentations/analysis-tools-for-ps3-optimisation.pdf
                        //3 inst
                        //107

                        instructionInst.AddBadWriteCombinedWrite(PenaltyCost);
                    }

                    _LastWriteCombinedInstNumber = InstructionsRead;
                }
            }
        }

        private uint[] _LastWriteCombinedEndAddresses;
        private int _LastWriteCombinedEntry;

        /// <summary>
        /// The last instruction address of a potential combined write.
        /// </summary>
        private uint _LastWriteCombinedInstNumber;

        /// <summary>
        /// Max Values for Bad Write Combined Store Cost.
        /// </summary>
        private const uint MaxBadWriteCombinedCost = 108;
        private const uint MinBadWriteCombinedCost = 5;
        private const uint BadWriteCombinedCostDecrementer = 3;

        /// <summary>
        /// Adds memory access for used cache line counting
        /// </summary>
        /// <param name="memoryAccessInfo">Memory access information to process</param>
        /// <param name="instructionCount">Instruction count we are adding this access for</param>
        /// <param name="instruction">The instruction we are processing</param>
        public void AddDataMemoryAccess(MemoryAccessInfo memoryAccessInfo, uint instructionCount, Instruction instruction)
        {
            MemoryAccessCategory memoryAccessCategory = memoryAccessInfo._Category;

            if (memoryAccessCategory == MemoryAccessCategory.None)
                return;

            //Calculate where this access will begin
            uint address = memoryAccessInfo._Address;
            uint dataSize = memoryAccessInfo._Size;

            //This allows us to match the memory accesses to their instructions to
            //find instruction penalties
            uint instructionAddress = instruction._Address;

            //We start by checking if it is writecombined
            MemoryProtections memFlags = GetCacheableFlags(address);
            bool cacheable = (memFlags == 0);

            //We always dont use erats for now so we make all accesses read misses.
            bool erat3Hit = false;

            ProcessUncached(address, dataSize, memoryAccessCategory, memFlags, instructionCount, instruction);

            //Detect Load Hit Store
            ProcessLHS(address, dataSize, memoryAccessCategory, instructionAddress, instructionCount);

            //Process it for 32byte reservation data
            if (memoryAccessCategory != MemoryAccessCategory.Flush)
                _DataAddressesReferenced[address] = true;

            //If we are doing erat usage and tlb misses this will add the information
            if (_EnabledFeatures[(int)Features.TlbAndErats])
            {
                //For now we will check the data erats, dErat only for data accesses, iErat only for instruction accesses.
                if (!_dErat.TouchMemory(address, MemoryAccessCategory.Read, erat3Hit, ref instruction._dEratMisses))
                {
                    AddTLBUsage(address, erat3Hit, ref instruction._TlbMisses);
                }
            }

            //Handle the special instructions (like dcbz, the number of cycles should be 8 + dcache miss (or more)
            if (memoryAccessCategory == MemoryAccessCategory.Touch || memoryAccessCategory == MemoryAccessCategory.Flush)
            {
                dataSize = 0;
            }
            if (memoryAccessCategory == MemoryAccessCategory.Zero)
            {
                address &= ( ~(128u - 1));
            }


            if (memoryAccessCategory == MemoryAccessCategory.Write && instruction.IsAttributePresent(StatisticsCounter.StcxInstructions))
            {
                _StwcxAddresses[address] = true;
            }

            if (cacheable)
            {
                if (!_L1dCache.TouchMemoryAndUpdateWastage(address, memoryAccessCategory, erat3Hit, ref instruction._L1dMisses, _dLines, _L2Cache.LineSize, false))
                {
                    _L2Cache.TouchMemoryAndUpdateWastage(address, memoryAccessCategory, erat3Hit, ref instruction._L2dMisses, _dLines, _L2Cache.LineSize, true);
                }
            }

            if (memoryAccessCategory != MemoryAccessCategory.Flush && _EnabledFeatures[(int)Features.CacheLineUsage])
            {
                AddPartialMemoryAccess(_dLines, address, dataSize, instruction, memoryAccessCategory, cacheable);
            }




            //Determine if we have multiple L2 cache lines to check because we crossed a cache line boundary
            uint byteCountPerCacheLine = _L2Cache.LineSize;

            //There are multiple L2 cache lines to check because we crossed a cache line boundary
            uint nextL2CacheLineWithinRecord = (address & ~(byteCountPerCacheLine - 1)) + byteCountPerCacheLine;

            //Loop until we are checking cachelines that arent within this record
            while (address + dataSize > nextL2CacheLineWithinRecord && nextL2CacheLineWithinRecord > address)
            {
                // Calculate the length of the portion of the data that is within the current L2 cache line
                uint l2ChunkSize = (address + dataSize) - nextL2CacheLineWithinRecord;

                    if (l2ChunkSize > byteCountPerCacheLine)
                        l2ChunkSize = byteCountPerCacheLine;

                    if (_EnabledFeatures[(int)Features.TlbAndErats])
                    {
                        //For now we will check the tlb misses
                        if (!_dErat.TouchMemory(nextL2CacheLineWithinRecord, MemoryAccessCategory.Read, erat3Hit, ref instruction._dEratMisses))
                        {
                            AddTLBUsage(nextL2CacheLineWithinRecord, erat3Hit, ref instruction._TlbMisses);
                        }
                    }

                    if (cacheable)
                    {
                        if (!_L1dCache.TouchMemoryAndUpdateWastage(nextL2CacheLineWithinRecord, memoryAccessCategory, erat3Hit, ref instruction._L1dMisses, _dLines, _L2Cache.LineSize, false))
                        {
                            _L2Cache.TouchMemoryAndUpdateWastage(nextL2CacheLineWithinRecord, memoryAccessCategory, erat3Hit, ref instruction._L2dMisses, _dLines, _L2Cache.LineSize, true);
                        }
                    }
                    if (memoryAccessCategory != MemoryAccessCategory.Flush && _EnabledFeatures[(int)Features.CacheLineUsage])
                    {
                        AddPartialMemoryAccess(_dLines, nextL2CacheLineWithinRecord, l2ChunkSize, instruction, memoryAccessCategory, cacheable);
                    }

                    nextL2CacheLineWithinRecord += byteCountPerCacheLine;
            }
        }

        /// <summary>
        /// The Soa category code file.  Will be obsoleted.
        /// </summary>
        /// <returns>sorted list of pages with cache line count data per page.</returns>
        public SortedList GetPageList()
        {
            SortedList list = new SortedList();

            SortedList page = null;

            foreach (uint k in _dLines.Keys)
            {
                CacheLine cacheLine;

                cacheLine = _dLines[k];

                uint key = k / cacheLinesPerLine;

                if (!list.ContainsKey(key))
                {
                    list[key] = new SortedList();
                }

                page = (SortedList)list[key];

                page[k] = cacheLine;
            }

            return list;
        }
    }

    public struct MemoryAccessInfo
    {
        internal MemoryAccessCategory _Category;
        internal uint _Size;
        internal uint _Address;

        public MemoryAccessInfo(uint address, uint size, MemoryAccessCategory category)
        {
            _Address = address;
            _Size = size;
            _Category = category;
        }

        public MemoryAccessCategory Category { get { return _Category; } }
        public uint Size { get { return _Size; } }
        public uint Address { get { return _Address; } }
    }
}
