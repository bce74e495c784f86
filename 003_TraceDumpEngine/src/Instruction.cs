using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace TraceDumpEngine
{
    /// <summary>
    /// Represents information about an Instruction.
    /// </summary>
    /// <remarks>
    /// This class has two sets of contructors; it can be used by machine learned code
    /// (aka, Faith version 1) and machine processed code (aka, Hope version 2).
    /// The machine learned code fills in initial fields, but does not perform
    /// iterations capable of filling in graph relationship fields.  Because
    /// most tools to analyze instruction information are capable of handling
    /// branches and other graph iterations, upgrading the instruction happens
    /// tools that use instructions do not have to be updated because the
    /// instruction was collected differently.
    /// </remarks>
    public class Instruction
    {
        /// <summary>
        /// Address filled in to the branch target map if the address was not found.
        /// </summary>
        internal const uint _AddressNotFound = 1U;

        /// <summary>
        /// Wasted L1 bandwidth due to this instruction and prior instructions in a chain.
        /// </summary>
        internal Int32 _L1WastedBandwidth;

        /// <summary>
        /// Wasted L2 bandwidth due to this instruction and prior instructions in a chain.
        /// </summary>
        internal Int32 _L2WastedBandwidth;

        /// <summary>
        /// Number of times the code was executed
        /// </summary>
        internal Int32 _ExecutionCount;

        /// <summary>
        /// Number of times an uncache read instruction ran
        /// </summary>
        internal Int32 _UncachedReadCount;

        /// <summary>
        /// Number of times an uncache write instruction ran
        /// </summary>
        internal Int32 _UncachedWriteCount;

        /// <summary>
        /// Number of times not a write-combined fill on a store-merge
        /// </summary>
        internal Int32 _BadWriteCombinedWriteCount;

        /// <summary>
        /// Estimated cost, in cpus cycles, because the write was slower than expected
        /// </summary>
        internal Int32 _BadWriteCombinedWriteCost;

        /// <summary>
        /// Number of times the access was crossed a page and/or cache-line boundary.
        /// </summary>
        internal Int32 _MisalignedCount;

        /// <summary>
        /// Source file index, or -1 if not known
        /// </summary>
        internal Int32 _SourceFile;

        /// <summary>
        /// Source line #, or -1 if not known
        /// </summary>
        internal Int32 _SourceLine;

        /// <summary>
        /// Number of instructions that missed the I-ERAT, causing a flush and restart.
        /// </summary>
        internal Int32 _iEratMisses;

        /// <summary>
        /// Number of loads/stores that missed the D-ERAT, causing a flush and restart.
        /// </summary>
        internal Int32 _dEratMisses;

        /// <summary>
        /// Number of instruction fetches that missed the L1 I-cache
        /// </summary>
        internal Int32 _L1iMisses;

        /// <summary>
        /// Number of loads/stores that missed the L1 D-cache
        /// </summary>
        internal Int32 _L1dMisses;

        /// <summary>
        /// Number of instruction fetches that missed the L2 cache
        /// </summary>
        internal Int32 _L2iMisses;

        /// <summary>
        /// Number of loads/stores that missed the L2 cache
        /// </summary>
        internal Int32 _L2dMisses;

        /// <summary>
        /// Number of instruction and data fetches that missed the TLB
        /// </summary>
        internal Int32 _TlbMisses;

        /// <summary>
        /// Total number of instructions of all child instructions called.
        /// </summary>
        internal UInt32 _ChildInstructionCount;

        /// <summary>
        /// Total number of cycles of all child instructions called.
        /// </summary>
        internal UInt32 _ChildCycleCount;

        /// <summary>
        /// Name of the symbol containing this instruction.  Null if not known.
        /// </summary>
        internal string _Symbol;

        /// <summary>
        /// Base address of the symbol containing this instruction.
        /// </summary>
        internal UInt32 _FunctionAddress;

        /// <summary>
        /// List of branch targets, IAR's and their counts.
        /// </summary>
        internal MapIarToCount _BranchTargets;

        /// <summary>
        /// The instruction opcode (instructions are saved at this level).
        /// </summary>
        internal UInt32 _Opcode;

        /// <summary>
        /// The address of the instruction.
        /// </summary>
        internal UInt32 _Address;

        /// <summary>
        /// If the branch has been observed to be to a local label or to another function.
        /// </summary>
        private CrossFunctionBranchStatus _BranchStatus;

        /// <summary>
        /// General category of ths instruction.
        /// </summary>
        internal InstructionCategory _Category;

        /// <summary>
        /// True if this instructin is a branch-and-link to CTR (used internally).
        /// </summary>
        internal bool _IsBranchToCtr;

        /// <summary>
        /// True if this instruction is a function call instruction.
        /// </summary>
        internal bool _IsFunctionCall;

        /// <summary>
        /// True of this instruction is a function return instruction.
        /// </summary>
        internal bool _IsFunctionReturn;

        /// <summary>
        /// True if this is a call and the calling opcode was taken.
        /// </summary>
        internal bool _IsTakenFunctionCall;

        /// <summary>
        /// True if this is a return and the opcode was taken.
        /// </summary>
        internal bool _IsTakenFunctionReturn;

        /// <summary>
        /// Information about the memory access by the instruction
        /// </summary>
        internal MemoryAccessInfo _MemAccess;

        /// <summary>
        /// Internal flag to prevent adding the instruction twice.
        /// </summary>
        internal bool _AddedToMapYet;

        /// <summary>
        /// The trace type required to execute this instruction.
        /// </summary>
        internal InstructionCracker.TraceReadsRequired _TraceReadsRequired;

        /// <summary>
        /// Instruction attributes. Will either be empty or null if there are no attributes.
        /// </summary>
        internal List<StatisticsCounter> _InstructionMixes;

        /// <summary>
        ///  Type of branch prediction that an instruction represents
        /// </summary>
        internal BranchPredictionModes _BranchPredictionMode;

        /// <summary>
        /// number of times a branch prediction mispredicted
        /// </summary>
        internal int _MispredictCount;

        /// <summary>
        /// Creates a new instruction object; called by the Faith machine learning code.
        /// </summary>
        /// <param name="execution">instruction execution to create the instruction from</param>
        /// <remarks>
        /// Internally used, and will eventually be consumed by the machine-learning code that
        /// collected the instruction information.
        /// </remarks>
        internal Instruction(InstructionExecution execution)
        {
            Init();
            _Address = execution._Address;
            _Category = execution._Category;
            _IsBranchToCtr = execution._IsBranchToCtr;
            _IsFunctionCall = execution._IsFunctionCall;
            _IsFunctionReturn = execution._IsFunctionReturn;
            _MemAccess = execution._MemAccess;
            _Opcode = execution._Opcode;
            _TraceReadsRequired = execution._TraceReadsRequired;
            _BranchPredictionMode = execution._BranchPredictionMode;

            if (execution._InstructionMixes.Count > 0)
            {
                _InstructionMixes = execution._InstructionMixes;
                execution._InstructionMixes = new List<StatisticsCounter>();
            }
        }

        /// <summary>
        /// Creates a new instruction object; called by the Hope machine-learning code.
        /// </summary>
        /// <param name="instructionAddress">instruction address initialize the instruction with</param>
        /// <remarks>
        /// True instructions should be created with this constructor; the individual
        /// fields will then be filled in by iterating over the instructions that form
        /// the execution graph.
        /// </remarks>
        public Instruction(UInt32 instructionAddress)
        {
            Init();
            _Address = instructionAddress;
        }

        /// <summary>
        /// Initializes non-null fields; used by all constructors.
        /// </summary>
        private void Init()
        {
            _BranchTargets = new MapIarToCount();
            _Symbol = null;
            _FunctionAddress = 0U;
            _SourceFile = _SourceLine = -1;
        }

        /// <summary>
        /// Adds a branch target on a branch instruction
        /// </summary>
        /// <param name="target">branch target to add</param>
        internal void AddBranchTarget(UInt32 target)
        {
            _BranchTargets.AddReference(target);
        }

        /// <summary>
        /// Returns a description of IAR branches for branches to CTR and function returns;
        /// "" if there are no branches; "; 4f0004e4" if there is one target;
        /// "; 4f0004e4 31.0%" (the most frequent target) if there are more targets.
        /// </summary>
        internal string GetExtraComments()
        {
            if (!_IsBranchToCtr && !_IsFunctionReturn)
            {
                return "";
            }

            if (_BranchTargets.Count == 0)
            {
                return "";
            }
            else if (_BranchTargets.Count == 1)
            {
                return String.Format(CultureInfo.CurrentCulture, "; {0:x8}", _BranchTargets.Iar);
            }
            else
            {
                return "; " + _BranchTargets.GetTopIarDescription();
            }
        }

        /// <summary>
        /// Tells an instruction it was executed.
        /// </summary>
        /// <remarks>
        /// This method is used instead of simply setting the field 
        /// to avoid potential concurrency issues with added instructions.
        /// </remarks>
        internal void AddExecution()
        {
            _ExecutionCount++;
        }

        /// <summary>
        /// Tells an instruction that it did an access that used extra L2 bandwidth.
        /// </summary>
        /// <param name="bytesWastedThisTime">Additional bytes wasted due to the instruction</param>
        /// <remarks>
        /// This method is used instead of simply setting the field 
        /// to avoid potential concurrency issues with added instructions.
        /// </remarks>
        internal void AddL2WastedBandwidth (Int32 bytesWastedThisTime)
        {
            _L2WastedBandwidth += bytesWastedThisTime;
        }

        /// <summary>
        /// Tells an instruction that it caused wasted L1 cache bandwidth; for example, by not
        /// using all of a cache-line that was read into the L1 cache.
        /// </summary>
        /// <param name="bytesWastedThisTime">number of bytes of L1 bandwidth that was wasted due to this instruction</param>
        internal void AddL1WastedBandwidth(Int32 bytesWastedThisTime)
        {
            _L1WastedBandwidth += bytesWastedThisTime;
        }

        /// <summary>
        /// Tells an instruction that it executed an uncached read.
        /// </summary>
        /// <remarks>
        /// This method is used instead of simply setting the field 
        /// to avoid potential concurrency issues with added instructions.
        /// </remarks>
        internal void AddUncachedRead()
        {
            _UncachedReadCount++;
        }

        /// <summary>
        /// Tells an instruction that it executed an uncached write.
        /// </summary>
        /// <remarks>
        /// This method is used instead of simply setting the field 
        /// to avoid potential concurrency issues with added instructions.
        /// </remarks>
        internal void AddUncachedWrite()
        {
            _UncachedWriteCount++;
        }

        /// <summary>
        /// Tells an instruction that it executed a write-combined write that
        /// did not use the L2 write-combining and lead to a poor performing store.
        /// </summary>
        /// <param name="estimatedCost">cost in cycle of the write</param>
        /// <remarks>
        /// This method is used instead of simply setting the fields 
        /// to avoid potential concurrency issues with added instructions.
        /// </remarks>
        internal void AddBadWriteCombinedWrite(UInt32 estimatedCost)
        {
            _BadWriteCombinedWriteCount++;
            _BadWriteCombinedWriteCost += (Int32)estimatedCost;
        }

        /// <summary>
        /// Tells an instruction that it executed a misaligned access.
        /// </summary>
        /// <remarks>
        /// This method is used instead of simply setting the field 
        /// to avoid potential concurrency issues with added instructions.
        /// </remarks>
        internal void AddMisalignedAccess()
        {
            _MisalignedCount++;
        }

        /// <summary>
        /// Tells an instruction about children that it calls and the costs of those children.
        /// </summary>
        /// <param name="childInstructionCount">number of instructions on all child instruction called</param>
        /// <param name="childCycleCount">number of cycles on all child instruction called</param>
        internal void AddChildCounts(UInt32 childInstructionCount, UInt32 childCycleCount)
        {
            _ChildInstructionCount += childInstructionCount;
            _ChildCycleCount += childCycleCount;
        }

        /// <summary>
        /// Returns a description of the costs on this instruction in the given cost format;
        /// currently always empty.
        /// </summary>
        /// <param name="costFormat">costFormat to use to format output</param>
        /// <returns>description of all costs</returns>
        internal string CostDescription(string costFormat)
        {
            return "";
        }

	    #region "External interface (public and protected members)"
        /// <summary>
        /// Number of times the instruction did an action.
        /// </summary>
        public Int32 ExecutionCount
        {
            get { return _ExecutionCount; }
        }

        /// <summary>
        /// Number of times the instruction did an uncached read from noncached memory.
        /// </summary>
        public Int32 UncachedReadCount
        {
            get { return _UncachedReadCount; }
        }

        /// <summary>
        /// Number of times the instruction did an uncached write to noncached (or writethrough) memory.
        /// </summary>
        public Int32 UncachedWriteCount
        {
            get { return _UncachedWriteCount; }
        }

        /// <summary>
        /// Number of times a store merged that was not an effective write-combined store
        /// </summary>
        public Int32 BadWriteCombinedWriteCount
        {
            get { return _BadWriteCombinedWriteCount; }
        }

        /// <summary>
        /// Cost in cpu cycles of writing cache-lines that were not effectively write-combined store
        /// </summary>
        public Int32 BadWriteCombinedWriteCost
        {
            get { return _BadWriteCombinedWriteCost; }
        }

        /// <summary>
        /// Number of times the instruction did a misaligned access that crossed a cache-line or page boundary.
        /// </summary>
        public Int32 MisalignedCount
        {
            get { return _MisalignedCount; }
        }

        /// <summary>
        /// Source file index or -1 if not present.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Int32 SourceFile
        {
            get { return _SourceFile; }
        }

        /// <summary>
        /// Source line # or -1 if not present.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public Int32 SourceLine
        {
            get { return _SourceLine; }
        }

        /// <summary>
        /// Number of I-ERAT misses that happened when executing this instruction.
        /// </summary>
        public Int32 iEratMisses
        {
            get { return _iEratMisses; }
        }

        /// <summary>
        /// Number of D-ERAT misses that happened when executing this instruction.
        /// </summary>
        public Int32 dEratMisses
        {
            get { return _dEratMisses; }
        }

        /// <summary>
        /// Number of L1 I-cache misses that happened when executing this instruction.
        /// </summary>
        public Int32 L1iMisses
        {
            get { return _L1iMisses; }
        }

        /// <summary>
        /// Number of L1 D-cache misses that happened when executing this instruction.
        /// </summary>
        public Int32 L1dMisses
        {
            get { return _L1dMisses; }
        }

        /// <summary>
        /// Number of L2 misses of the instruction.
        /// </summary>
        public Int32 L2iMisses
        {
            get { return _L2iMisses; }
        }

        /// <summary>
        /// Number of L2 misses of the data access.
        /// </summary>
        public Int32 L2dMisses
        {
            get { return _L2dMisses; }
        }

        /// <summary>
        /// Number of instruction or data TLB misses accessing this instruction.
        /// </summary>
        public Int32 TlbMisses
        {
            get { return _TlbMisses; }
        }

        /// <summary>
        /// Total number of instructions called by any child method starting at this instruction.
        /// </summary>
        public UInt32 ChildInstructionCount
        {
            get { return _ChildInstructionCount; }
        }

        /// <summary>
        /// Operation code of the instruction
        /// </summary>
        public UInt32 Opcode
        {
            get { return _Opcode; }
        }

        /// <summary>
        /// Instruction address of the instruction.
        /// </summary>
        public UInt32 Address
        {
            get { return _Address; }
        }

        /// <summary>
        /// Whether this instruction branches cross-function; Usually set by SplitByFunction
        /// methods on the jit code.
        /// </summary>
        internal CrossFunctionBranchStatus BranchStatus
        {
            get { return _BranchStatus; }
            set { _BranchStatus = value; }
        }

        /// <summary>
        /// Instruction category; helps categorize instructions to higher level
        /// descriptions of branches, load/stores moves, hits/misses, and so forth.
        /// </summary>
        public InstructionCategory Category
        {
            get { return _Category; }
        }

        /// <summary>
        /// True if this instruction is a branch that branches through the CTR register;
        /// this is a reasonable proxy for most function pointers and virtual methods or
        /// C-equivalents in the non-.NET world.
        /// </summary>
        public bool IsBranchToCtr
        {
            get { return _IsBranchToCtr; }
        }

        /// <summary>
        /// True if this instruction is a function call
        /// </summary>
        public bool IsFunctionCall
        {
            get { return _IsFunctionCall; }
        }

        /// <summary>
        /// True if this instruction is a function return
        /// </summary>
        public bool IsFunctionReturn
        {
            get { return _IsFunctionReturn; }
        }

        /// <summary>
        /// True if this is a <see cref="IsFunctionCall"/> instruction, and the
        /// branch calling opcode was taken and not optimized as a sequential call
        /// by the branch prediction logic.
        /// </summary>
        public bool IsTakenFunctionCall
        {
            get { return _IsTakenFunctionCall; }
        }

        /// <summary>
        /// True if this is a <see cref="IsFunctionReturn"/> instruction, and the
        /// branch calling opcode was taken and not optimized as a sequential call
        /// by the branch prediction logic.
        /// </summary>
        public bool IsTakenFunctionReturn
        {
            get { return _IsTakenFunctionReturn; }
        }

        /// <summary>
        /// Information about the memory access, if any, of this instruction.
        /// </summary>
        public MemoryAccessInfo MemoryAccess
        {
            get { return _MemAccess; }
        }

        /// <summary>
        /// Returns a list of attributes (either StatisticsCounters or general labels)
        /// </summary>
        public IList<StatisticsCounter> Attributes
        {
            get
            {
                if (_InstructionMixes == null)
                {
                    // Faith provides a null list if there an no attributes.
                    return new List<StatisticsCounter>().AsReadOnly();
                }

                return _InstructionMixes.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns whether a particular statistics counter is present on
        /// an instruction.
        /// </summary>
        /// <param name="counter">counter to test</param>
        /// <returns>true if the counter is present</returns>
        public bool IsAttributePresent(StatisticsCounter counter)
        {
            if (_InstructionMixes == null)
            {
                return false;
            }

            foreach (StatisticsCounter mix in _InstructionMixes)
            {
                if (mix == counter)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a copy of the dictionary of addresses and counts
        /// of branches going to each address
        /// </summary>
        /// <remarks>
        /// If the instruction being analyzed is not a branch, return an
        /// empty dictionary.
        /// </remarks>
        public IDictionary<UInt32, int> GetBranchAddressesAndCounts()
        {
            return _BranchTargets.GetAddressesAndCounts();
        }

        /// <summary>
        /// Count of unique branch targets
        /// </summary>
        public int BranchCount
        {
            get
            {
                return _BranchTargets.Count;
            }
        }

        /// <summary>
        /// The first branch target recorded for this instruction
        /// </summary>
        public UInt32 BranchIAR
        {
            get
            {
                return _BranchTargets.Iar;
            }
        }

        /// <summary>
        /// Returns the type of branch prediction for this instruction
        /// </summary>
        public BranchPredictionModes BranchPredictionMode
        {
            get { return _BranchPredictionMode; }
        }

        /// <summary>
        /// Returns number of times the branch prediction mispredicted; Not all
        /// trace data will allow this, so the result may not be available.
        /// </summary>
        public int MispredictCount
        { 
            get { return _MispredictCount; }
        }
        #endregion //"External interface (public and protected members)"

        #region "Useful member types"
        /// <summary>
        /// Status of whether a branch is cross-function or within a function.
        /// </summary>
        internal enum CrossFunctionBranchStatus
        {
            /// <summary>
            /// Have not determined whether the target(s) of the instruction are within the function.
            /// </summary>
            Unknown,

            /// <summary>
            /// The instruction has been shown to cross a function boundary.
            /// </summary>
            CrossFunctionBranch,

            /// <summary>
            /// The instruction has been shown to be a local branch.
            /// </summary>
            LocalBranch
        }
    #endregion "Useful member types"
    }
}
