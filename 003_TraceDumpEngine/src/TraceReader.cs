/*
 * Reads an instruction trace one instruction at a time. As it goes, it builds a map of one shared
 * Instruction per address and updates statistics, branch prediction, misalignment counts and a
 * shadow call stack. Opening parses a header: an optional compressed wrapper, a version word,
 * optional module and memory-protection tables, then the first instruction address. Reading uses a
 * one-instruction lookahead: InternalPeekInstruction fills a cache that ReadInstruction consumes,
 * and branch and call handling peek at that cache to see where control went. Statistics and the
 * instruction cracker exist only after a trace has been opened, so reading or querying them before
 * then fails.
 */
namespace TraceDumpEngine
{
    using System;
    using System.IO;
    using System.Text;
    using System.Globalization;
    using System.Diagnostics.CodeAnalysis;
    using System.Collections.Generic;

    public class TraceReader : IDisposable
    {
        // Should be sufficient except where perf markers are erroneously used in tight loops.
        const uint k_maxDepth = 1000;

        /// <summary>
        /// Reusable buffers for GetFunctionAddress, so repeated symbol lookups do not allocate; the
        /// public DescribeAddress allocates its own instead.
        /// </summary>
        private StringBuilder _GetSymbolStorage = new StringBuilder(1000);
        private uint[] _GetSymbolAddressArray = new uint[1];
        /// <summary>
        /// One execution record reused on every read; InternalPeekInstruction copies its data
        /// address and size out right after each read.
        /// </summary>
        private InstructionExecution _InstructionExecution = new InstructionExecution();
 
        // For sourceLines
        internal bool HasFormattedDisassembly;
        internal string NoSourceDisassembly;
        internal string[] SourceFiles;
        // max number of charcters for numbers using any label
        internal int MaxUsedDigits;
        /// <summary>
        /// Stream position where the module words begin, recorded while opening.
        /// </summary>
        private long _ModuleOffset;
        private ModuleInfo[] _Modules;
        /// <summary>
        /// Module words after byte reversal; null when the trace has no module table, in which case
        /// LoadSymbols makes no native call.
        /// </summary>
        private uint[] _moduleInformation;
        private string _traceFilename;
        /// <summary>
        /// Static, so every later instance skips the PATH extension in Init.
        /// </summary>
        private static bool s_pathInitialized = false;

        // Stuff for call stack tracing...
        //
        private uint _StackDepth;
        /// <summary>
        /// Shadow call stack of k_maxDepth frames; _StackDepth is the index of the next free slot.
        /// A slot whose _ReturnAddress is zero counts as empty.
        /// </summary>
        private Call[] _ReturnAddresses;

        private Instruction _CurrentInstruction;
        private Instruction _NextInstruction;
        private uint _NextAddress;
        private uint _NextDataSize;
        /// <summary>
        /// True while _NextInstruction, _NextAddress and _NextDataSize hold a peeked instruction
        /// that ReadInstruction has not yet consumed.
        /// </summary>
        private bool _IsNextInstructionValid;
        private InstructionCracker _InstructionCracker;
        private TraceOpcodeCache _TraceOpcodeCache;
        /// <summary>
        /// Zero means no limit; otherwise InternalPeekInstruction stops once InstructionsRead
        /// reaches this value.
        /// </summary>
        private uint _NumInstructionsToScan;
        private uint _Version;
        /// <summary>
        /// Address the cracker holds after the header and any skipped instructions, captured during
        /// open.
        /// </summary>
        private uint _StartIar;

        /// <summary>
        /// Discards every frame and restarts at the midpoint. This is also how overflow, underflow
        /// and mismatched returns are recovered.
        /// </summary>
        private void ResetStackTracing()
        {
            // Starting at 500 leaves 500 empty slots below, so up to 500 returns from frames
            // entered before tracing or before a reset can pop before underflow.
            _StackDepth = k_maxDepth / 2;
            _ReturnAddresses = new Call[k_maxDepth];
            // Null during Init, because no cracker exists yet, so resets there go uncounted.
            if (Statistics != null)
            {
                Statistics._Counters[(int)StatisticsCounter.CallTracingResets]++;
            }
        }

        // We don't really keep track of cycle count, so this method
        // always will return 0.
        //
        private uint GetCycleCount()
        {
            return (0);
        }

        /// <summary>
        /// Uses fresh buffers on every call, so it shares no state with GetFunctionAddress. Output
        /// is capped at 1000 characters.
        /// </summary>
        public string DescribeAddress(uint codeAddress, AddressCategory addressCategory, out uint symbolAddress)
        {
            StringBuilder storage = new StringBuilder(1000);
            // The slot starts at zero, so symbolAddress stays zero if the native call writes
            // nothing.
            uint[] sym = new uint[1];
            NativeMethods.DescribeAddress(codeAddress, addressCategory, sym, storage, storage.Capacity);
            symbolAddress = sym[0];
            return storage.ToString();
        }

        /// <summary>
        /// A maxDepth of 0 means no limit on entries.
        /// </summary>
        public CallStack GetCallStack(uint currentIar)
        {
            return GetCallStack(currentIar, 0);
        }

        public CallStack GetCallStack(uint currentIar, int maxDepth)
        {
            // Ok.  The first entry to report will be the IAR of the current instruction, unless
            // curentIar is specified.  Then, we'll find how long the stack should be upto the
            // first branch-link entry and return from there.  Each item on the stack is the calling
            // IAR of the call _to_ that level of call.  So:
            //
            //  current IAN | calling IAR
            //       ------    --------------------
            //            parent      level 1 return address
            //                        parent
            //        |               level 1 calling IAR
            //       \ /                       child      level 2 return address
            //                                               child
            //                                   |           level 2 calling IAR
            //                                   |
            //                                   |            GrandChild level 3 return address
            //                                  \_/                   GrandChild
            //                                                |           level 3 calling IAR
            //                           curent IAR           |
            //                        -------------------

            // The return address we want is in _ReturnAddresses[_StackDepth - 1] and we want to copy
            // entries in reverse order.
            int stackLength = 1;

            // Walks back from the top frame until an empty slot or the array bottom. Example:
            // _StackDepth 502 with slots 501 and 500 filled and 499 empty gives stackLength 3,
            // which is the current IAR plus two return addresses.
            while ((stackLength <= _StackDepth) && (_ReturnAddresses[_StackDepth - stackLength]._ReturnAddress != 0))
            {
                stackLength++;
            }

            // The cap counts the current IAR as one entry.
            if ((maxDepth > 0) && (stackLength > maxDepth))
            {
                stackLength = maxDepth;
            }

            uint[] retval = new uint[stackLength];

            if (currentIar == 0)
            {
                // Uses the call target recorded for the innermost frame, which is the entry
                // address of the function currently executing.
                retval[0] = _ReturnAddresses[_StackDepth - 1]._CallAddress;
            }
            else
            {
                retval[0] = currentIar;
            }

            // Entry i is the return address of the frame i levels down from the top, so the result
            // runs from innermost to outermost.
            for (int i = 1; i < stackLength; i++)
            {
                retval[i] = _ReturnAddresses[_StackDepth - i]._ReturnAddress;
            }

            return new CallStack(retval);
        }

        /// <summary>
        /// Maintains the shadow stack from a branch just consumed by ReadInstruction, by peeking at
        /// the instruction after it. A call or return counts only when the next address differs
        /// from the branch address + 4, meaning the branch was taken. A taken call pushes its
        /// fall-through address, its target and the running instruction count. A taken return pops
        /// a frame and, when the popped return address equals where execution resumed, credits the
        /// instructions run inside the callee to the call instruction.
        /// </summary>
        internal void TrackCallAndReturn(Instruction instruction)
        {
            // Flags are cleared first because the Instruction object is shared by every execution
            // at that address and still carries the previous result.
            instruction._IsTakenFunctionCall = false;
            instruction._IsTakenFunctionReturn = false;
            if (instruction.Category == InstructionCategory.branch)
            {
                if (instruction._IsFunctionCall)
                {
                    Instruction peekInstruction = PeekInstruction();
                    // At the end of the trace a call cannot be classified, so both flags stay
                    // false.
                    if(peekInstruction == null) return;
                    // See if it really is a call and actually went anywhere
                    if (peekInstruction._Address != instruction._Address + 4)
                    {
                        // Counted before the overflow check, so this total includes calls dropped
                        // by a reset.
                        Statistics._Counters[(int)StatisticsCounter.BranchAndLinkInstructions]++;

                        // Lazy way to handle overflow...
                        if (_StackDepth >= k_maxDepth)
                        {
                            // The overflowing call is not pushed; the stack restarts empty at the
                            // midpoint, but the call is still marked as taken.
                            ResetStackTracing();
                        }
                        else
                        {
                            _ReturnAddresses[_StackDepth]._ReturnAddress = instruction._Address + 4;
                            _ReturnAddresses[_StackDepth]._CallAddress = peekInstruction._Address;
                            // Snapshot for the matching return. Example: pushed when 1000
                            // instructions had been read and popped at 1250, so the callee is
                            // credited with 250.
                            _ReturnAddresses[_StackDepth]._InstructionCount = Statistics._InstructionsRead;
                            _ReturnAddresses[_StackDepth]._CycleCount = GetCycleCount();

                            _StackDepth += 1;
                        }

                        instruction._IsTakenFunctionCall = true;
                    }
                }
                else if (instruction._IsFunctionReturn)
                {
                    Instruction peekInstruction = PeekInstruction();
                    // See if it really is a return and actually went anywhere
                    if (peekInstruction != null)
                    {
                        // Returns that fall through to the next word are not taken, so they leave
                        // the stack untouched.
                        if (peekInstruction._Address != instruction._Address + 4)
                        {
                            // Lazy way to handle underflow...
                            if (_StackDepth <= 0)
                            {
                                // The unsigned depth can only be zero here, after every slot below
                                // the starting midpoint has been popped. The early return leaves
                                // _IsTakenFunctionReturn false.
                                ResetStackTracing();
                                return;
                            }
                            else
                            {
                                _StackDepth -= 1;
                                // A zero value means the popped slot was never filled, because the
                                // frame was entered before tracing or before the last reset. Such
                                // a pop is accepted without a reset and credits nothing.
                                uint predictedReturn = _ReturnAddresses[_StackDepth]._ReturnAddress;

                                uint instructionCount = Statistics._InstructionsRead - _ReturnAddresses[_StackDepth]._InstructionCount;
                                // Always zero, because GetCycleCount returns 0.
                                uint cycleCount = GetCycleCount() - _ReturnAddresses[_StackDepth]._CycleCount;

                                // Only update stack totals if we found a match with our sanity checks.
                                if (predictedReturn == peekInstruction._Address)
                                {
                                    // We must have found a match!
                                    // Add this information onto the counts of the call instruction.
                                    if (instructionCount != 0)
                                    {
                                        // The call instruction is found 4 bytes before the resume
                                        // address, the fall-through address of the call that
                                        // pushed this frame.
                                        Instruction callInstruction = _OpcodeMap[peekInstruction._Address - 4];
                                        callInstruction.AddChildCounts(instructionCount, cycleCount);
                                    }
                                }
                                else if (predictedReturn != 0)
                                {
                                    // The stack was misaligned, and we lost count...
                                    ResetStackTracing();
                                }
                            }

                            instruction._IsTakenFunctionReturn = true;
                        }
                    }
                }
            }
        }

        // From InstructionCracker
        internal IDictionary<UInt32, Instruction> _OpcodeMap;
        /// <summary>
        /// Empty once a module table is read; LoadSymbols replaces it with the native status text.
        /// It stays null for traces without a module table.
        /// </summary>
        private string _SymbolStatus;

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion // IDispoable Members
        /// <summary>
        /// Only closes the cracker; the native symbol state stays loaded until FreeSymbols is
        /// called.
        /// </summary>
        protected virtual void Dispose(bool disposing)
	    {
            if (disposing && _InstructionCracker != null)
		    {
                _InstructionCracker.Close();
            }
	    }

        /// <summary>
        /// Requires an opened trace, because Statistics is null before then.
        /// </summary>
        public uint InstructionsRead { get { return Statistics._InstructionsRead; } }
        public System.Collections.Generic.IList<ModuleInfo> Modules
        {
            get
            {
                // Null also when the module table had the wrong length, because
                // ParseSymbolInformation then leaves _Modules unset.
                if (_Modules == null)
                {
                    return null;
                }
                return Array.AsReadOnly(_Modules);
            }
        }

        public Stream ModuleStream
        {
            get
            {
                if (_moduleInformation == null)
                {
                    return null;
                }

                // Writes each word low byte first. Example: 0x11223344 becomes bytes 44 33 22 11.
                // Every access builds a new stream.
                byte[] bytes = new byte[_moduleInformation.Length * sizeof(uint)];
                for (int i = 0; i < _moduleInformation.Length; i++)
                {
                    uint word = _moduleInformation[i];
                    bytes[i*sizeof(uint) + 0] = (byte) ((word >> (0*8)) & 0xff);
                    bytes[i*sizeof(uint) + 1] = (byte) ((word >> (1*8)) & 0xff);
                    bytes[i*sizeof(uint) + 2] = (byte) ((word >> (2*8)) & 0xff);
                    bytes[i*sizeof(uint) + 3] = (byte) ((word >> (3*8)) & 0xff);
                }
                MemoryStream moduleStream = new MemoryStream(bytes);

                return moduleStream;
            }
        }
        #region constructor

        /// <summary>
        /// One shadow stack frame: the fall-through address execution should return to, the call
        /// target, and the instruction and cycle counts at entry.
        /// </summary>
        private struct Call
        {
            internal uint _ReturnAddress;
            internal uint _CallAddress;
            internal uint _InstructionCount;
            internal uint _CycleCount;
        }

        /// <summary>
        /// Opens nothing; OpenTrace must succeed before any reading.
        /// </summary>
        public TraceReader()
        {
            Init();
        }

        /// <summary>
        /// Opens the file itself and loads symbols immediately.
        /// </summary>
        public TraceReader(string filename)
        {
            Init();
            InternalOpenTrace(filename, true, 0);
        }

        public TraceReader(string filename, bool openSymbols)
        {
            Init();
            InternalOpenTrace(filename, openSymbols, 0);
        }

        /// <summary>
        /// Stream opens pass owned as false, while file-path opens pass true because the reader
        /// created that stream.
        /// </summary>
        public TraceReader(Stream stream, string traceFilename)
        {
            Init();
            InternalOpenTrace(stream, traceFilename, true, false, 0);
        }

        public TraceReader(Stream stream, string traceFilename, bool openSymbols, int instructionsToSkip)
        {
            Init();
            InternalOpenTrace(stream, traceFilename, openSymbols, false, instructionsToSkip);
        }

        /// <summary>
        /// Runs once per constructor, before any open. It creates the opcode map and shadow stack
        /// that later opens reuse, because reopening does not call Init again.
        /// </summary>
        private void Init()
        {
            // This is here instead of in statics for current compatability reasons.
            // Should be moved and have error reporting.
            if (!s_pathInitialized)
            {
                // When both variables are set, appends the folder named by xedk plus \bin\win32 to
                // PATH, which Windows searches when loading the native libraries by name.
                string xedkDir = Environment.GetEnvironmentVariable("xedk");
                string pathString = Environment.GetEnvironmentVariable("path");
                if (xedkDir != null && pathString != null)
                {
                    xedkDir += "\\bin\\win32";
                    Environment.SetEnvironmentVariable("path", pathString + ";" + xedkDir);
                }
                s_pathInitialized = true;
            }
            // One shared Instruction per address holding cumulative counts; ReadInstruction adds
            // each instruction on first consumption.
            _OpcodeMap = new Dictionary<UInt32, Instruction>();
            ResetStackTracing();
        }

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_InstructionCracker",
Justification = "Ignore.")]
        public void Close()
        {
            // Fails if no trace was ever opened, because the cracker is created by the first open.
            _InstructionCracker.Close();
        }

        public void FreeSymbols()
        {
            NativeMethods.FreeSymbols();
        }
        #endregion constructor

        public float Progress { get { return _InstructionCracker.GetProgress(); } }

        internal static uint MAKEFOURCC_BE(uint ch0, uint ch1, uint ch2, uint ch3)
        {
            // Packs the first character into the most significant byte. Example: 'T','R','A','C'
            // (0x54,0x52,0x41,0x43) gives 0x54524143.
            return (ch3) | (ch2 << 8) | (ch1 << 16) | (ch0 << 24);
        }

        internal static void ByteReverse (ref uint data)
        {
	        // Swaps byte order. Example: 0x11223344 becomes 0x44332211.
	        data =  ((data & 0x000000ff) << 24) |
                    ((data & 0x0000ff00) << 8) |
                    ((data & 0x00ff0000) >> 8) |
                    ((data & 0xff000000) >> 24);
        }

        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
    Justification = "Ignore.")]
        public Statistics Statistics
        {
            get {
                // Belongs to the current cracker, so reopening a trace replaces the counters.
                if (_InstructionCracker == null)
                {
                    return null;
                }
                return _InstructionCracker._Statistics;
            }
        }

        public uint StartIar
        {
            get { return _StartIar; }
        }

        public string SymbolStatus
        {
            get { return _SymbolStatus; }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
    MessageId = "System.IO.Path.Combine(System.String,System.String)",
Justification = "Ignore.")]
        private void ParseSymbolInformation(uint[] moduleInformation)
        {
            // Expects exactly 4096 words: index 1 holds the module count, and records of 84 words
            // start at index 2. Any other length returns early and leaves _Modules unchanged. The
            // words were already reversed once while being read, so reversing a header word here
            // again gives the value as Read4GenericBytes produced it.
            const int offsetHeaderMagic = 0;

            const int offsetNumModules = 1;
            const int offsetLoadedModules = 2;
            const int moduleInformationLength = 4096;
            const uint moduleMaxCount = 32;
            const int moduleSizeInWords = 84;
            if (moduleInformation.Length != moduleInformationLength)
            {
                return;
            }

            uint headerMagic = moduleInformation[offsetHeaderMagic];
            ByteReverse(ref headerMagic);

            uint numModules = moduleInformation[offsetNumModules];
            ByteReverse(ref numModules);

            // Capping at 32 keeps the last record inside the array: 2 + 32 * 84 = 2690 words, well
            // under 4096.
            if (numModules > moduleMaxCount)
            {
                numModules = moduleMaxCount;
            }

            _Modules = new ModuleInfo[numModules];
            for (int i = 0; i < (int)numModules; i++)
            {
                _Modules[i] = new ModuleInfo(moduleInformation, offsetLoadedModules + (i * moduleSizeInWords));
            }
        }

        // If openSymbols is false, openSymbols should be called later to have the traceReader load the symbols.
        private void InternalOpenTrace(string traceFilename, bool openSymbols, int instructionsToSkip)
        {
            // Read-only with read sharing; the reader owns this stream, so owned is passed as
            // true.
            System.IO.Stream treamStream = System.IO.File.Open(traceFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
            InternalOpenTrace(treamStream, traceFilename, openSymbols, true, instructionsToSkip);
        }

        /// <summary>
        /// Reads the wrapper that follows the 4-byte marker: the compressed size and the
        /// decompressed size as Int32s, then the compressed bytes. The whole payload is
        /// decompressed into memory.
        /// </summary>
        private Stream DecompressStream(Stream compressedStream)
        {
            // Setting Position requires a seekable stream; it jumps just past the marker word.
            compressedStream.Position = 4;
            BinaryReader reader = new BinaryReader(compressedStream);
            Int32 compressedSize = reader.ReadInt32();
            Int32 decompressedSize = reader.ReadInt32();

            // Negative sizes and compressed sizes larger than the remaining bytes are rejected
            // before any buffer is allocated.
            if (compressedSize < 0 || decompressedSize < 0 ||
                compressedSize > compressedStream.Length - compressedStream.Position)
            {
                throw new BadTraceException("Corrupt compressed trace data");
            }

            byte[] compressedBuffer = new byte[compressedSize];
            byte[] decompressedBuffer = new byte[decompressedSize];

            reader.Read(compressedBuffer, 0, compressedSize);

            DmAPIs.BinaryDecompress(compressedBuffer, compressedSize, decompressedBuffer, decompressedSize);

            MemoryStream decompressedStream = new MemoryStream(decompressedBuffer);

            return decompressedStream;
        }

        private bool FitsInStream(Stream stream, uint numIntegers)
        {
            // Non-seekable streams have no known length, so the check passes. Example: 100 bytes
            // left after the cracker position allows at most 25 words.
            return !stream.CanSeek || numIntegers <= (stream.Length - _InstructionCracker.Position) / sizeof(uint);
        }

        /// <summary>
        /// Parses the header in a fixed order: compression wrapper, marker, version, module table,
        /// memory-protection table, first instruction address. It then skips instructionsToSkip
        /// instructions, captures StartIar and resets counts. Any exception closes the cracker and
        /// rethrows with the stack trace preserved.
        /// </summary>
        private void InternalOpenTrace(Stream stream, string traceFilename, bool openSymbols, bool owned, int instructionsToSkip)
        {
            // Rejects processes where IntPtr is 8 bytes on Windows NT, because the native imports
            // require x86.
            if (IntPtr.Size != 4 && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                throw new System.Exception("TraceDumpEngine must be run in x86 mode. Set the platform target for your executable to x86.");
            }
            try
            {
                _traceFilename = traceFilename;
                _NumInstructionsToScan = 0;
                // Clears the lookahead so a reopen cannot return an instruction peeked from the
                // previous trace.
                _IsNextInstructionValid = false;

                uint firstWord;

                uint TRAC = MAKEFOURCC_BE((byte)'T', (byte)'R', (byte)'A', (byte)'C');
                uint TRAD = MAKEFOURCC_BE((byte)'T', (byte)'R', (byte)'A', (byte)'D');
                uint MMAP = MAKEFOURCC_BE((byte)'M', (byte)'M', (byte)'A', (byte)'P');
                uint MODL = MAKEFOURCC_BE((byte)'M', (byte)'O', (byte)'D', (byte)'L');

                // Reopening replaces the previous cracker and its statistics.
                if (_InstructionCracker != null)
                {
                    _InstructionCracker.Close();
                }
                _InstructionCracker = new InstructionCracker(stream, owned);

                firstWord = 0;
                if (!_InstructionCracker.Read4GenericBytes(ref firstWord))
                {
                    throw new BadTraceException("File read failure on trace file.");
                }

                // The original cracker is closed only if this reader owns its stream. The new
                // cracker owns the in-memory decompressed stream and starts again from its first
                // word.
                if (firstWord == TRAD) 
                {
                    Stream decompressedStream = DecompressStream(stream);
                    if (owned)
                    {
                        _InstructionCracker.Close();
                    }
                    owned = true;
                    stream = decompressedStream;
                    _InstructionCracker = new InstructionCracker(stream, owned);

                    if (!_InstructionCracker.Read4GenericBytes(ref firstWord))
                    {
                        throw new BadTraceException("File read failure on trace file.");
                    }
                }

                // For files without a recognised marker, this first word is taken as the first
                // instruction address and no header is parsed.
                _InstructionCracker._Address = firstWord;

                if ((_InstructionCracker._Address == TRAC) || (_InstructionCracker._Address == 0xACEACEAC))
                {
                    if (!_InstructionCracker.Read4GenericBytes(ref _Version))
                    {
                        throw new BadTraceException("File read failure on trace file.");
                    }

                    // Allow for a faster pre-catted XBOX trace file
                    if ((int)_Version >= (int)ETraceVersions.Versions_CodeCache)
                    {
                        // Created for every version from Versions_CodeCache up, before the upper
                        // version check runs.
                        _TraceOpcodeCache = new TraceOpcodeCache();
                    }

                    if ((int)_Version >= (int)ETraceVersions.Versions_Count)
                    {
                        string tooBig = string.Format(
                            CultureInfo.CurrentCulture, 
                            "Unsupported version. File is version {0:d}", 
                            _Version);
                        throw new BadTraceException(tooBig);
                    }

                    //Is there modules info
                    if (_Version == (int)ETraceVersions.Versions_Modules)
                    {
                        // Only a trace whose version is exactly Versions_Modules carries a module
                        // table: the MODL marker, a word count, then that many words.
                        uint modlMarker = 0;
                        uint numIntegers = 0;

                        _InstructionCracker.Read4GenericBytes(ref modlMarker);

                        if (modlMarker != MODL)
                        {
                            throw new BadTraceException("Module information missing");
                        }

                        _InstructionCracker.Read4GenericBytes(ref numIntegers);

                        if (!FitsInStream(stream, numIntegers))
                        {
                            throw new BadTraceException("Corrupt module information");
                        }

                        // save the current stream pos, so we can seek here to load the symbol data on demand
                        _ModuleOffset = _InstructionCracker.Position;

                        // Read symbol info, should be harmless for cat'd traces
                        uint[] moduleInformation = new uint[(int)numIntegers];
                        // Each word is byte-reversed before storing, so ModuleStream and
                        // InitSymbols see reversed words.
                        for (uint i = 0; i < numIntegers; i++)
                        {
                            uint keep = 0;
                            _InstructionCracker.Read4GenericBytes(ref keep);
                            ByteReverse(ref keep);
                            moduleInformation[i] = keep;
                        }

                        ParseSymbolInformation(moduleInformation);

                        _moduleInformation = moduleInformation;

                        _SymbolStatus = "";

                        if (openSymbols)
                        {
                            LoadSymbols();
                        }
                    }

                    // The protection table is a marker, a word count that must be a multiple of 3,
                    // then triples of start address, count and flags. Each triple adds one
                    // dictionary key per address. Example: start 0x1000, count 3, flags 0x200 adds
                    // keys 0x1000, 0x1001 and 0x1002.
                    if ((int)_Version >= (int)ETraceVersions.Versions_MemProtections)
                    {
                        const uint memoryInfoLength = 3;
                        uint mmapMarker = 0;
                        uint numIntegers = 0;

                        _InstructionCracker.Read4GenericBytes(ref mmapMarker);
                        _InstructionCracker.Read4GenericBytes(ref numIntegers);

                        if ((mmapMarker != MMAP && 0xFFEEDDCC != mmapMarker) || 
                            0 != numIntegers % memoryInfoLength ||
                            !FitsInStream(stream, numIntegers))
                        {
                            throw new BadTraceException("Corrupt memory protection data");
                        }

                        uint numProtectionFlags = numIntegers / memoryInfoLength;

                        for (uint i = 0; i < numProtectionFlags; i++)
                        {
                            uint startAddress = 0;
                            uint count = 0;
                            uint protectionFlags = 0;
                            _InstructionCracker.Read4GenericBytes(ref startAddress);
                            _InstructionCracker.Read4GenericBytes(ref count);
                            _InstructionCracker.Read4GenericBytes(ref protectionFlags);
                            MemoryProtections pageProtectionBits = (MemoryProtections)protectionFlags;
                            // Rejects ranges that would wrap past uint.MaxValue, so startAddress +
                            // j below cannot overflow.
                            if (count > uint.MaxValue - startAddress)
                            {
                                throw new BadTraceException("Corrupt memory protection data");
                            }
                            // Ranges without the no-cache or write-combine bit are read but not
                            // stored.
                            if ((pageProtectionBits & (MemoryProtections.PAGE_NOCACHE | MemoryProtections.PAGE_WRITECOMBINE)) != 0)
                            {
                                for (uint j = 0; j < count; j++)
                                {
                                    _ProtectionFlags[startAddress + j] = pageProtectionBits;
                                }
                            }
                        }
                    }

                    // Reads the first instruction address, leaving the cracker positioned for
                    // instruction reads.
                    _InstructionCracker.ReadInstructionAddress();
                }

                if (_TraceOpcodeCache != null)
                {
                    _TraceOpcodeCache.Reset();
                }

                // Skipped instructions go through the peek path only, so they never reach the
                // opcode map, branch prediction or call tracking. The loop stops early at the end
                // of the trace.
                for (uint i = 0; i < instructionsToSkip; i++)
                {
                    Instruction instruction;
                    uint dataAddress, dataSize;
                    if (!InternalPeekInstruction(out instruction, out dataAddress, out dataSize))
                    {
                        break;
                    }
                    _CurrentInstruction = instruction;
                    _IsNextInstructionValid = false;
                }

                _StartIar = _InstructionCracker._Address;

                // And reset working data...
                _InstructionCracker.ReadInstructionResetCounts();
            }
            catch (Exception)
            {
                if (_InstructionCracker != null)
                {
                    _InstructionCracker.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Passes the part of the trace path before the last slash or backslash as the symbol base
        /// path, or an empty string if the path has neither. Example: C:\traces\run.bin gives
        /// C:\traces.
        /// </summary>
        public void LoadSymbols()
        {
            string parentPath = "";
            if (_traceFilename != null)
            {
                int lastSlash = _traceFilename.LastIndexOfAny(new char[] { '\\', '/' });
                if (lastSlash >= 0)
                {
                    parentPath = _traceFilename.Substring(0, lastSlash);
                }
            }
           
            StringBuilder statusText = new StringBuilder(4000);

            // Without module words the native call is skipped and SymbolStatus becomes empty.
            if (_moduleInformation != null)
            {
                NativeMethods.InitSymbols(parentPath, _moduleInformation, _moduleInformation.Length, statusText, statusText.Capacity);
            }

            _SymbolStatus = statusText.ToString();
        }


        public void FreeLocalSymbols()
        {
            NativeMethods.FreeLocalSymbols();
        }

        /// <summary>
        /// Loads symbols and skips no instructions.
        /// </summary>
        public bool OpenTrace(string traceFilename)
        {
            return OpenTrace(traceFilename, true, 0);
        }

        /// <summary>
        /// Turns IO, argument and corrupt-trace errors into false. Other exceptions, such as the
        /// x86 check, still propagate.
        /// </summary>
        public bool OpenTrace(string traceFilename, bool openSymbols, int instructionsToSkip)
        {
            try
            {
                InternalOpenTrace(traceFilename, openSymbols, instructionsToSkip);
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (BadTraceException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the cached lookahead when valid. Otherwise it reads one instruction into
        /// _InstructionExecution and resolves it to the shared Instruction for its address,
        /// creating a new, unmapped one on first sight. The result stays cached until
        /// ReadInstruction clears the flag, so repeated peeks never advance the stream.
        /// </summary>
        internal bool InternalPeekInstruction(out Instruction instruction, out uint dataAddress, out uint dataSize)
        {
            if (_IsNextInstructionValid)
            {
                instruction = _NextInstruction;
                dataAddress = _NextAddress;
                dataSize = _NextDataSize;
                return true;
            }

            // A scan limit of zero means unlimited.
            if (_NumInstructionsToScan == 0 || InstructionsRead < _NumInstructionsToScan)
            {
                if (_InstructionCracker.ReadInstruction(_InstructionExecution, _TraceOpcodeCache, _OpcodeMap))
                {
                    dataAddress = _NextAddress = _InstructionExecution._MemAccess._Address;
                    dataSize = _NextDataSize = _InstructionExecution._MemAccess._Size;
                    if (!_OpcodeMap.TryGetValue(_InstructionExecution._Address, out instruction))
                    {
                        // Not added to the map here; ReadInstruction does that on first
                        // consumption, using _AddedToMapYet.
                        instruction = new Instruction(_InstructionExecution);
                    }

                    _NextInstruction = instruction;

                    _IsNextInstructionValid = true;

                    return true;
                }
            }

            // At the end, all outputs are zeroed and the cache stays invalid, so every later call
            // asks the cracker again.
            _NextInstruction = instruction = null;
            _NextAddress = 0;
            _NextDataSize = 0;

            dataAddress = 0;
            dataSize = 0;

            return false;
        }

        /// <summary>
        /// Consumes the lookahead and updates counters. It then maps first-seen instructions and
        /// handles the branch target and prediction, the execution count, misalignment and call
        /// tracking, in that order. Returns null at the end of the trace.
        /// </summary>
        public Instruction ReadInstruction()
        {
            // Cleared first so that _CurrentInstruction is null after the trace runs out.
            _CurrentInstruction = null;

            Instruction instruction;
            uint dataAddress, dataSize;
            if (!InternalPeekInstruction(out instruction, out dataAddress, out dataSize))
            {
                return null;
            }

            _CurrentInstruction = instruction;

            // Invalidating here makes the next peek read a fresh instruction.
            _IsNextInstructionValid = false;

            Statistics._InstructionsRead++;

            if (instruction._InstructionMixes != null)
            {
                foreach(StatisticsCounter bit in instruction._InstructionMixes)
                {
                    Statistics._Counters[(int)bit]++;
                }
            }

            Statistics._MemoryAccessCounts[(int)instruction._MemAccess._Category]++;

            // The data address and size change per execution, so a mapped instruction gets them
            // refreshed. A first-seen instruction is instead stored in the map under its address.
            if (instruction._AddedToMapYet)
            {
                instruction._MemAccess._Address = dataAddress;
                instruction._MemAccess._Size = dataSize;
            }
            else
            {
                instruction._AddedToMapYet = true;
                _OpcodeMap[instruction._Address] = instruction;
            }

            // Peeking at the next instruction fills the lookahead, which TrackCallAndReturn later
            // reuses without reading again.
            if (instruction.Category == InstructionCategory.branch)
            {
                Instruction peekInstruction = PeekInstruction();
                if ((peekInstruction != null))
                {
                    instruction.AddBranchTarget(peekInstruction._Address);

                    if (instruction._BranchPredictionMode != BranchPredictionModes.NotApplicable)
                    {
                        // A branch counts as taken when the next address is not the fall-through
                        // address. Example: a branch at 0x100 followed by 0x104 is not taken;
                        // followed by 0x200, it is taken.
                        bool branchTaken = (peekInstruction.Address != instruction.Address + 4);

                        bool branchPredicted = _BranchPredictor.PredictAndUpdateBranch(
                            instruction.Address,
                            branchTaken,
                            instruction._BranchPredictionMode);

                        // Mispredictions are counted both on the instruction and globally.
                        if (!branchPredicted)
                        {
                            instruction._MispredictCount++;
                            Statistics._Counters[(int) StatisticsCounter.BranchDirectionMispredicts]++;
                        }
                    }
                }
            }

            // Call tracking runs last, after execution and misalignment are recorded, and uses the
            // same peeked instruction as the branch code.
            instruction.AddExecution();

            {
                // Misalignment detection
                if (instruction._MemAccess._Category == MemoryAccessCategory.Write
                    || instruction._MemAccess._Category == MemoryAccessCategory.Read)
                {
                    // Offset within a 32-byte line, taken from the low 5 bits; an access that runs
                    // past the line end counts as misaligned. Example: address 0x1C with size 8
                    // gives 28 + 8 = 36 > 32, while size 4 gives 32, which fits.
                    int cacheLineOffset = (int) (instruction._MemAccess._Address & 0x1f);
                    if ((cacheLineOffset + instruction._MemAccess._Size) > 32)
                    {
                        Statistics._Counters[(int) StatisticsCounter.MisalignedMemoryAccesses]++;
                        instruction.AddMisalignedAccess();
                    }
                }

                // Record child counts
                TrackCallAndReturn(_CurrentInstruction);
                return instruction;
            }
        }

        public bool IsEOF()
        {
            Instruction instruction;
            uint dataAddress, dataSize;
            // May read and cache the next instruction, but never consumes it.
            return !InternalPeekInstruction(out instruction, out dataAddress, out dataSize);
        }

        public Instruction PeekInstruction()
        {
            if (IsEOF())
            {
                return null;
            }
            else
            {
                // Same object the next ReadInstruction will return.
                return _NextInstruction;
            }
        }

        private uint GetFunctionAddress(Instruction instruction, Instruction otherInstruction)
        {
            // Finds the start of the function containing an instruction with a native symbol
            // lookup and caches it in _FunctionAddress, so each instruction is looked up at most
            // once.
            if (instruction._FunctionAddress != 0) return instruction._FunctionAddress;

            NativeMethods.DescribeAddress(instruction.Address, AddressCategory.SymbolOnly, _GetSymbolAddressArray, _GetSymbolStorage, _GetSymbolStorage.Capacity);
            uint curAddress = _GetSymbolAddressArray[0];
            // On success, stamps every mapped instruction from the function start up to this one,
            // in 4-byte steps, plus the other instruction if it lies in that range, so those
            // instructions skip the native call later.
            if (curAddress != 0)
            {
                // Fill in cache
                for (uint i = curAddress; i <= instruction.Address; i += 4)
                {
                    Instruction inst;
                    if (_OpcodeMap.TryGetValue(i, out inst))
                    {
                        inst._FunctionAddress = curAddress;
                    }
                }

                instruction._FunctionAddress = curAddress;
                if (otherInstruction != null &&
                    otherInstruction.Address >= curAddress &&
                    otherInstruction.Address <= instruction.Address)
                {
                    otherInstruction._FunctionAddress = curAddress;
                }
                return curAddress;
            }

            // !!Hack - non-zero, since it doesn't matter what the symbol actually is
            instruction._FunctionAddress = 1;
            // Because every unresolved instruction gets the same value 1, two instructions without
            // symbols compare as the same function in IsCrossFunctionBranch.
            return instruction._FunctionAddress;
        }

        public bool IsCrossFunctionBranch(Instruction instruction, Instruction nextInstruction)
        {
            // Untaken branches are never classified and leave BranchStatus unchanged.
            if (nextInstruction.Address == instruction.Address + 4) // Ignores no-op'ing branches
            {
                return false;
            }

            // The default value means unclassified; any other value is the cached verdict, so a
            // branch is classified only once.
            if (instruction.BranchStatus != default(Instruction.CrossFunctionBranchStatus))
            {
                return (instruction.BranchStatus == Instruction.CrossFunctionBranchStatus.CrossFunctionBranch);
            }

            uint topAddr, bottomAddr;
            // The higher address is resolved first, with the lower instruction passed in so it
            // gets stamped if it falls in the same function.
            if (instruction.Address > nextInstruction.Address)
            {
                // Likely to be a return
                topAddr = GetFunctionAddress(instruction, nextInstruction);
                bottomAddr = GetFunctionAddress(nextInstruction, null);
            }
            else
            {
                // Likely to be a call or branch
                bottomAddr = GetFunctionAddress(nextInstruction, instruction);
                topAddr = GetFunctionAddress(instruction, null);
            }

            // Equal function start addresses mean both instructions are in one function.
            if (bottomAddr == topAddr) // Local branch
            {
                instruction.BranchStatus = Instruction.CrossFunctionBranchStatus.LocalBranch;
                return false;
            }

            // Else cross-function branch
            instruction.BranchStatus = Instruction.CrossFunctionBranchStatus.CrossFunctionBranch;
            return true;
        }

        public uint CallStackDepth
        {
            // Relative to the midpoint of 500 set by each reset, not to zero.
            get { return _StackDepth; }
        }

        [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses",
    MessageId = "TraceDumpEngine.BadTraceException",
Justification = "Ignore.")]
        public bool IsBranchTarget(uint address)
        {
            // Consults the branch target table kept by the cracker.
            return _InstructionCracker._BranchTargets.ContainsKey(address);
        }

        public Instruction GetInstruction(uint instAddress)
        {
            // The dictionary indexer throws KeyNotFoundException for addresses that were never
            // read.
            Instruction inst = _OpcodeMap[instAddress];  
            return inst;
        }

        public System.Collections.Generic.List<KeyValuePair<UInt32, Instruction>> GetSortedOpcodeList()
        {
            IDictionary<uint, Instruction> instructionMap = _OpcodeMap;
            // The list is a new copy ordered by OpcodeSorter, but its Instruction objects are
            // shared with the map and keep updating.
            List<System.Collections.Generic.KeyValuePair<UInt32, Instruction>> orderedInstructions = new List<KeyValuePair<UInt32, Instruction>>();

            foreach (KeyValuePair<uint, Instruction> addressAndInstruction in instructionMap)
            {
                orderedInstructions.Add(addressAndInstruction);
            }

            orderedInstructions.Sort(new OpcodeSorter());

            return orderedInstructions;
        }

        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays",
            Justification = "Ignore.")]
        public IDictionary<uint, MemoryProtections> ProtectionFlags
        {
            // Returns the live dictionary, not a copy.
            get
            {
                return _ProtectionFlags;
            }
        }

        /// <summary>
        /// Created once per reader; reopening a trace keeps the predictor state and protection
        /// entries from earlier traces.
        /// </summary>
        private BranchPredictor _BranchPredictor = new BranchPredictor();
        private IDictionary<uint, MemoryProtections> _ProtectionFlags = new Dictionary<uint, MemoryProtections>();
    }
}
