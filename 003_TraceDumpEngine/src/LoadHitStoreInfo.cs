using System;
using System.Collections.Generic;
using System.Globalization;

namespace TraceDumpEngine
{
    /// <summary>
    /// Holds information about load-hit-store conditions and
    /// the locations that cause the condition.
    /// </summary>
    public class LoadHitStoreInfo
    {
        /// <summary>
        /// Most recent data address for this load hit store.
        /// Used to update the Aliased Count and the "secondary store" address counters.
        /// </summary>
        internal UInt32 LastDataAddress;

        /// <summary>
        /// Total cost of this load-hit-store
        /// </summary>
        internal UInt32 Cost;

        /// <summary>
        /// Number of load-hit-store actions
        /// </summary>
        internal UInt32 _Count;

        /// <summary>
        /// Number of aliased load-hit-store actions.
        /// </summary>
        internal UInt32 _AliasedCount;

        /// <summary>
        /// Addresses in the instruction storage that did the store part of the
        /// load-hit-store.
        /// </summary>
        internal MapIarToCount _WriteAddresses;

        #region "Internal methods"
        /// <summary>
        /// Creates a new load-hit-store structure.
        /// </summary>
        /// <param name="cost">cost of this load-hit-store</param>
        internal LoadHitStoreInfo(UInt32 cost)
        {
            Cost = cost;
            _Count = 1;
            _WriteAddresses = new MapIarToCount();
        }
        #endregion //"Internal methods"

        #region "External interface"
        /// <summary>
        /// Number of times a load-hit-store action happened
        /// </summary>
        public UInt32 Count
        {
            get { return _Count; }
        }

        /// <summary>
        /// Number of times aliased exceptions happened.
        /// </summary>
        public UInt32 AliasedCount
        {
            get { return _AliasedCount; }
        }

        /// <summary>
        /// Description of the instructions causing the store
        /// </summary>
        public string GetWriteDescription()
        {
            if (_WriteAddresses.Count == 1)
            {
                return String.Format(CultureInfo.CurrentCulture, 
                    "store {0:x8}", 
                    _WriteAddresses.Iar);
            }
            else
            {
                return "store " + _WriteAddresses.GetTopIarDescription() + " of the time";
            }
        }

        /// <summary>
        /// Cost-estimate for the load-hit-store alignment cost.
        /// </summary>
        public UInt32 CostEstimate
        {
            get { return Cost; }
        }

        /// <summary>
        /// Last address for a load-hit-store
        /// </summary>
        public UInt32 LastDataAddressForLoadHitStore
        {
            get { return LastDataAddress; }
        }

        /// <summary>
        /// Of store instructions involved with the load-hit-store,
        /// returns the breakdown of the instruction addresses that
        /// performed the store.
        /// </summary>
        /// <returns>breakdown of store instructions</returns>
        public IDictionary<UInt32, int> GetWriteAddressesAndCounts()
        { 
            return _WriteAddresses.GetAddressesAndCounts();
        }
        
        /// <summary>
        /// Address of the write instruction that was associated with this load hit store
        /// Returns 0 if more than one store instruction was associated with it
        /// </summary>
        public uint WriteAddress
        {
            get {
                if (_WriteAddresses.Count == 1)
                {
                    return _WriteAddresses.Iar;
                }
                return 0;
            }
        }
        #endregion //"External interface"
    }
}
