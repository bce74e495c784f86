using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

namespace TraceDumpEngine
{
    /// <summary>
    /// Map from instruction addresses to counts.  Depending on
    /// use, can map multiple instructions to source lines, and simple
    /// instructions to counts (for example, one, two, and three.)
    /// </summary>
    internal class MapIarToCount
    {
        /// <summary>
        /// Map of code address to counts (for branch targets).
        /// </summary>
        private Dictionary<UInt32, int> _CodeAddressCounts;

        #region "Internal methods"
        /// <summary>
        /// Creates a new map from IAR to Counts.
        /// </summary>
        internal MapIarToCount()
        {
            _CodeAddressCounts = new Dictionary<uint,int>();
        }

        /// <summary>
        /// Adds a reference for a given instruction address
        /// </summary>
        /// <param name="iar">instruction address to add a reference on</param>
        internal void AddReference(UInt32 iar)
        {
            int count;
            _CodeAddressCounts.TryGetValue(iar, out count);
            _CodeAddressCounts[iar] = count + 1;
        }

        /// <summary>
        /// Count()
        /// </summary>
        internal int Count
        {
            get { return _CodeAddressCounts.Count; }
        }

        /// <summary>
        /// Iar(): the first instruction address in the map
        /// </summary>
        internal UInt32 Iar
        {
            get 
            {
                IDictionaryEnumerator enumerator = _CodeAddressCounts.GetEnumerator();
                enumerator.MoveNext();
                return (UInt32)enumerator.Key;
            }
        }

        /// <summary>
        /// GetTopIar(highestCount,total)
        /// </summary>
        /// <param name="highestCount">returned: count for the IAR with the highest number of references</param>
        /// <param name="total">returned: sum of all counts</param>
        /// <returns>The IAR with the highest reference count</returns>
        internal UInt32 GetTopIar(out int highestCount, out int total)
        {
            UInt32 topIar = 0;
            highestCount = 0;
            total = 0;
            foreach (UInt32 ial in _CodeAddressCounts.Keys)
            {
                int count = _CodeAddressCounts[ial];
                if (count > highestCount)
                {
                    topIar = ial;
                    highestCount = count;
                }
                total += count;
            }
            return topIar;
        }

        /// <summary>
        /// GetTopIarDescription()
        /// </summary>
        /// <returns>A description of the IAR that occurred the most in the map.</returns>
        internal string GetTopIarDescription()
        {
            int highestCount;
            int total;
            UInt32 topIar = GetTopIar(out highestCount, out total);
            return String.Format(CultureInfo.CurrentCulture, "{0:x8} {1:f1}%", topIar, highestCount * 100.0 / total);
        }

        /// <summary>
        /// GetAddressesAndCounts()
        /// </summary>
        /// <returns>An dictionary of the addresses in the MapIarToCount with their respective counts</returns>
        internal Dictionary<UInt32, int> GetAddressesAndCounts()
        {
            Dictionary<uint, int> returnDictionary = new Dictionary<uint,int>();
            foreach (KeyValuePair<UInt32, int> entry in _CodeAddressCounts)
            {
                returnDictionary.Add(entry.Key, entry.Value);
            }
            return returnDictionary;
        }
        #endregion //"Internal methods"
    }
}
