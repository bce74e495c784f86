namespace TraceDumpEngine
{
    /// <summary>
    /// This class performs a tiny or 4k instruction window similiar to a cpu cache.  It can hold 
    /// both 32 bit and 64 bit addresses and has a cache miss if no address has been
    /// added.  This class is used to very quickly find opcodes at an address.
    /// </summary>
    internal class TraceOpcodeCache
    {
        /// <summary>
        /// Number of indexes in either way (8K)
        /// </summary>
        private const int kCacheWaySize = 0x2000;

        /// <summary>
        /// Number of Opcode array ways (2)
        /// </summary>
        private const int kCacheNumWays = 0x2;

        /// <summary>
        /// Istruction access opcode tag cache
        /// </summary>
        private uint[,] _CacheTags;

        /// <summary>
        /// Instruction access opcode cache
        /// </summary>
        private uint[,] _CacheOpcodes;

        /// <summary>
        /// Sets up the cache and the tlbs for the cache.
        /// </summary>
        public TraceOpcodeCache()
        {
            //Allocate 8K or the total number of indexes into the cache
            _CacheTags = new uint[kCacheWaySize, kCacheNumWays];

            //Allocate 8K or the total number of indexes into the cache
            _CacheOpcodes = new uint[kCacheWaySize, kCacheNumWays];
        }

        /// <summary>
        /// Resets the cache.
        /// </summary>
        public void Reset()
        {
            //All cache entries = 0
            _CacheTags = new uint[kCacheWaySize, kCacheNumWays];
        }

        public bool AddToCache(uint address, uint opcode)
        {
            uint index = (address >> 2) & 0x1FFF; //13 bits: (address >> 2) & 0x1FFF

            uint tagAddress0 = _CacheTags[index, 0];
            uint tagAddress1 = _CacheTags[index, 1];
            
            bool newEntry = false;

            //Mask off the tag from the address
            if ((tagAddress0 & 0xFFFFFFFFFFFFFFFE) == address)
            {
                tagAddress0 |= 0x1;
                tagAddress1 &= 0xFFFFFFFE;
            }
            else if ((tagAddress1 & 0xFFFFFFFFFFFFFFFE) == address)
            {
                tagAddress1 |= 0x1;
                tagAddress0 &= 0xFFFFFFFE;
            }
            else
            {
                newEntry = true;

                if ((tagAddress0 & 0x1) != 0)
                {
                    _CacheOpcodes[index,1] = opcode;
                    tagAddress1 = (address | 1);
                    tagAddress0 &= 0xFFFFFFFE;
                }
                else
                {
                    _CacheOpcodes[index,0] = opcode;
                    tagAddress0 = (address | 1);
                    tagAddress1 &= 0xFFFFFFFE;
                }
            }

            _CacheTags[index, 0] = tagAddress0;
            _CacheTags[index, 1] = tagAddress1;

            return newEntry;
        }

        public bool GetFromCache(uint address, ref uint pOpcode)
        {
            if (address == 0)
                return false;

            uint index = (address >> 2) & 0x1FFF; //13 bits: (address >> 2) & 0x1FFF

            uint tagAddress0 = _CacheTags[index, 0];
            uint tagAddress1 = _CacheTags[index, 1];

            if ((tagAddress0 & 0xFFFFFFFFFFFFFFFE) == address)
            {
                pOpcode = _CacheOpcodes[index,0];
                return true;
            }
            else if ((tagAddress1 & 0xFFFFFFFFFFFFFFFE) == address)
            {
                pOpcode = _CacheOpcodes[index,1];
                return true;
            }

            return false;
        }
    }
}
