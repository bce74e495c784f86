using System;

namespace TraceDumpEngine
{
    /// <summary>
    /// Represents a triplet which is a penalty, the address that
    /// caused the penalty and an optional name used by some lists.
    /// </summary>
    public class Penalty : IComparable<Penalty>
    {
        /// <summary>
        /// An optional description of the entry optionally set later by pNam
        /// </summary>
        internal string _ExtraText;
        /// <summary>
        /// Cost of this penalty
        /// </summary>
        internal int _Cost;
        /// <summary>
        /// Address that this penalty is located at
        /// </summary>
        internal uint _Address;
        /// <summary>
        /// Counts are usually associated with this field
        /// </summary>
        internal int _Count;
        /// <summary>
        /// Type of the penalty
        /// </summary>
        internal ETimeSinks _PenaltyType;
        /// <summary>
        /// Constructs a penalty triplet
        /// </summary>
        /// <param name="penaltyType">Type of penalty this is</param>
        /// <param name="cost">Cost of the penalty</param>
        /// <param name="address">Address of the penalty</param>
        public Penalty(ETimeSinks penaltyType, int cost, uint address, int count)
        {
            _PenaltyType = penaltyType;
            _Cost = cost;
            _Address = address;
            _Count = count;
            _ExtraText = "";
        }
        /// <summary>
        /// IComparable for sorting algorithims in .Net
        /// </summary>
        /// <param name="other">Penalty to sorting</param>
        /// <returns>Positive if this is less costly than other, 0 if equal, negative if this is more costly</returns>
        public int CompareTo(Penalty other)
        {
            return other._Cost - _Cost;
        }
        /// <summary>
        /// An optional description of the entry optionally set later by pNam
        /// </summary>
        public string ExtraText { get { return _ExtraText; } }
        /// <summary>
        /// Cost of this penalty
        /// </summary>
        public int Cost { get { return _Cost; } }
        /// <summary>
        /// Address that this penalty is located at
        /// </summary>
        public uint Address { get { return _Address; } }
        /// <summary>
        /// Counts are usually associated with this field
        /// </summary>
        public int Count { get { return _Count; } }
        /// <summary>
        /// Type of the penalty
        /// </summary>
        public ETimeSinks PenaltyType { get { return _PenaltyType; } }
    }
}
