using System;
using System.Collections.Generic;

namespace TraceDumpEngine
{
    /// <summary>
    /// Externally unavailable class to record instruction execution information in as
    /// compact a form as possible, and recording the information of the execution as
    /// many easily determined form as possible.
    /// </summary>
    /// <remarks>
    /// Users of this class are responsible for trying to avoid creating spurious instructions
    /// from this class.  In otherwords, the client should avoid creating an instruction
    /// that it will not save.
    /// </remarks>
    internal class InstructionExecution
    {
        /// <summary>
        /// Trace reads required for the instruction.
        /// </summary>
        internal InstructionCracker.TraceReadsRequired _TraceReadsRequired;

        /// <summary>
        /// Opcode for the instruction.
        /// </summary>
        internal UInt32 _Opcode;

        /// <summary>
        /// Address of the instruction.
        /// </summary>
        internal UInt32 _Address;

        /// <summary>
        /// Category of the instruction.
        /// </summary>
        internal InstructionCategory _Category;

        /// <summary>
        /// True if this is a branch-and-link to the ctr; Used internaly
        /// to help categorize function calls and returns.
        /// </summary>
        internal bool _IsBranchToCtr;

        /// <summary>
        /// True if this instruction is a function call instruction.
        /// </summary>
        internal bool _IsFunctionCall;

        /// <summary>
        /// True if this instruction is a function return instruction.
        /// </summary>
        internal bool _IsFunctionReturn;

        /// <summary>
        /// Information about the access location, size, and category
        /// of storage the instruction read or wrote.
        /// </summary>
        internal MemoryAccessInfo _MemAccess;

        /// <summary>
        /// If the instruction is a branch, the type of branch prediction.
        /// </summary>
        internal BranchPredictionModes _BranchPredictionMode;

        /// <summary>
        /// Primary opcode from the instruction word.
        /// </summary>
        internal UInt32 PrimaryOpcode;

        /// <summary>
        /// Extended opcode (secondary type of operation) from the instruction word.
        /// </summary>
        internal UInt32 ExtendedOpcode;

        /// <summary>
        /// Extended opcode (this instruction CISC type) from the instruction word.
        /// </summary>
        internal UInt32 VXExtendedOpcode;

        /// <summary>
        /// Count of separate instruction counters included with the instruction.
        /// </summary>
        internal List<StatisticsCounter> _InstructionMixes = new List<StatisticsCounter>();

        /// <summary>
        /// Resets all fields to numeric zero or null,
        /// </summary>
        internal void Reset()
        {
            _Category = InstructionCategory.Unknown;
            _IsFunctionCall = false;
            _IsFunctionReturn = false;
            _IsBranchToCtr = false;
            _MemAccess._Address = 0;
            _MemAccess._Category = MemoryAccessCategory.None;
            _MemAccess._Size = 0;
            _TraceReadsRequired = InstructionCracker.TraceReadsRequired.None;
            _BranchPredictionMode = BranchPredictionModes.NotApplicable;
            _InstructionMixes.Clear();
        }
    }
}
