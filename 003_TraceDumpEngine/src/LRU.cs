using System;

namespace TraceDumpEngine
{
    /// <summary>
    /// An implementation of a 2^n way LRU replacement algorithm.
    /// 
    /// An LRU class holds the information about whether a cache was hit. If asked, this
    /// class holds a replacement bit for a pseudo-LRU replacement algorithm.
    /// LRU Ways use an array to store the LRU information. The array looks like the 
    /// following for 3-bits :
    /// { (swap way 0 with 1),(swap group 0 with group 1 < way 0 => way 1, way 1 => way 0 > ), (swap way 2 with 3), (swap group 1 with group 2 for way 0 & 1 =>< way 0 <=> way 1>), (swap group 3 with 4 for way 2 & 3 =><way 2 <=> way 3>) }
    /// Likewise, 4 bit LRU's look like :
    /// { (swap way 0 with 1 ), (swap group 0 with 1 < way 0 => way 1, way 1 => way 0>), (swap way 2 with 3 ), (swap group 1 with group 2 for way 0 & 1), (swap group 3 with 4 for way 2 & 3 ), (swap group 5 with group 6 for ways 0,1,2,3 < way 2 => way 0, way 0 => way 2 , way 3 => way 1, way 1 => way 3> ) }
    /// 
    /// Similarly, "n" bits looks like :
    /// { (Basic group Swap 8 - n bits ), (next level 8-n+1 ... 8), (next level 8-n+1...8), next level 8-n+1...8), ( (8-n+2 levels ) * (2) sets), ... }
    /// With the totals of the "N way LRU" ... 2^0 + 2^1 + .... 2^n.
    /// </summary>
    internal class LRU
    {
        /// <summary>
        /// Number of ways in the LRU loop.
        /// </summary>
        private UInt32 _numWays;

        /// <summary>
        /// The actual LRU replacement data.
        /// </summary>
        private byte[] _lruData;

        /// <summary>
        /// Creates a new LRU readplacement class.
        /// </summary>
        /// <param name="numWaysParam">Number of ways the cache has.</param>
        /// <remarks>
        /// This constructor allocates an LRU with numWaysParam ways in the
        /// cache and stores it in the array. The LRU is initialized to 
        /// 0 initially. The ways are given to be powers of 2.
        /// </remarks>
        internal LRU(UInt32 numWaysParam)
        {
            _numWays = numWaysParam;
            _lruData = new byte[_numWays - 1];
        }

        /// <summary>
        /// Updates the LRU to reflect the way being used in a cache-hit.
        /// </summary>
        /// <param name="wayNumber">Way being hit.</param>
        /// <remarks>
        /// This method updates the LRU array to reflect the way being referenced
        /// and this in turn is stored as the most recently used way.
        /// </remarks>
        internal void TouchWay(UInt32 wayNumber)
        {
            UInt32 level = 0;
            Int32 arrayIndex = 0;
            UInt32 mirrorBitsMask = _numWays / 2;
            Int32 wayBranchBit;

            while ((1 << (Int32)level) < _numWays)
            {
                wayBranchBit = (wayNumber & mirrorBitsMask) == 0 ? 0 : 1;
                _lruData[arrayIndex] = (byte)(1 - wayBranchBit);
                arrayIndex += (1 + wayBranchBit) << ((Int32)level);
                mirrorBitsMask >>= 1;
                level++;
            }
        }

        /// <summary>
        /// Get the LRU from the LRU bit patterns.
        /// </summary>
        /// <returns>LRU way.</returns>
        internal UInt32 GetLRUWay()
        {
            UInt32 level = 0;
            Int32 arrayIndex = 0;
            UInt32 binaryLRUWayStrengthMask = 0;
            UInt32 currentLRUWayStrength = _numWays / 2;
            Int32 bitsAddress;

            while ((1 << (Int32)level) < _numWays)
            {
                bitsAddress = _lruData[arrayIndex];
                arrayIndex += (1 + bitsAddress) << ((Int32)level);
                if (bitsAddress != 0)
                {
                    binaryLRUWayStrengthMask += currentLRUWayStrength;
                }
                currentLRUWayStrength >>= 1;
                level++;
            }

            return binaryLRUWayStrengthMask;
        } 
    }
}
