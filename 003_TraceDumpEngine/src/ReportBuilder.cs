using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Collections;
using System.ComponentModel;

namespace TraceDumpEngine
{
/// <summary>
/// The class that provides classes to process the raw trace files to provide various types of reports.
/// </summary>
public static class ReportBuilder
{

    private static void PrintInstructionCount(StringBuilder sb, uint count, Statistics statistics, string description, string extraText)
    {
        sb.AppendFormat("{0,14:d} ({1,5:f2}%) {2:s} instructions{3:s}\r\n", count, count / (.01 * statistics._InstructionsRead), description, extraText);
    }

    private static void PrintInstructionCount(StringBuilder sb, uint count, Statistics statistics, string description)
    {
        PrintInstructionCount(sb, count, statistics, description, "");
    }


    /// <summary>
    /// Determine the data type used by a memory access.
    /// </summary>
    /// <param name="instruction">The instruction that we're determiting the type of.</param>
    /// <returns>Which data type is used by the instruction.</returns>
    public static MemoryAccessDataType GetMemoryDataType(Instruction instruction)
    {

        if (instruction._MemAccess._Category != MemoryAccessCategory.Read &&
            instruction._MemAccess._Category != MemoryAccessCategory.Write)
        {
            return MemoryAccessDataType.Unknown;
        }

        if (instruction._InstructionMixes == null)
        {
            return MemoryAccessDataType.Integer;
        }

        if (instruction.IsAttributePresent(StatisticsCounter.VmxInstructions))
        {
            return MemoryAccessDataType.Vector;
        }
        else if (instruction.IsAttributePresent(StatisticsCounter.FloatInstructions))
        {
            return MemoryAccessDataType.Float;
        }
        else if (instruction.IsAttributePresent(StatisticsCounter.LarxInstructions) ||
            instruction.IsAttributePresent(StatisticsCounter.StcxInstructions))
        {
            return MemoryAccessDataType.Integer;
        }

        return MemoryAccessDataType.Integer;
    }


    /// <summary>
    /// Find all the top performance issues in a bunch of traces.
    /// </summary>
    /// <param name="traceReader">The trace reader that has read the trace files we want.</param>
    /// <param name="memory">The memory object that contains memory cache information for the traces.</param>
    /// <returns>An interface to an array of interfaces, each of which is a list of issues for a particular category.</returns>
    public static IList<IList<Penalty>> GetTimeSinks(TraceReader traceReader, Memory memory)
    {
        // each penalty type needs to have its own list
        // because disabling of entries only works on
        // a per-category (or individual, but this has a high cost) basis
        List<Penalty>[] tsLists = new List<Penalty>[19];
        for (int i = 0; i < 19; i++)
        {
            tsLists[i] = new List<Penalty>();
        }

        foreach (uint iar in memory.LoadHitStores.Keys)
        {
            LoadHitStoreInfo loadHitStoreInfo = memory.LoadHitStores[iar];
            Penalty newPenalty = new Penalty(ETimeSinks.LoadHitStore, (int)loadHitStoreInfo.Cost, iar, (int)loadHitStoreInfo._Count);

            string extraText = String.Format(CultureInfo.CurrentCulture,
                "Writes from inst {0:s} of the time, last data address was {1:x8}", loadHitStoreInfo._WriteAddresses.GetTopIarDescription(), loadHitStoreInfo.LastDataAddress);
            if (loadHitStoreInfo.AliasedCount > 0)
            {
                extraText += String.Format(CultureInfo.CurrentCulture,
                    ", {0:f1}% from 4-KB aliasing", loadHitStoreInfo.AliasedCount * 100.0 / loadHitStoreInfo.Count);
            }

            Instruction loadInstruction = traceReader.GetInstruction(iar);

            int highestCount;
            int total;
            uint topWriteIar = loadHitStoreInfo._WriteAddresses.GetTopIar(out highestCount, out total);
            Instruction storeInstruction = traceReader.GetInstruction(topWriteIar);

            MemoryAccessDataType loadType = GetMemoryDataType(loadInstruction);
            MemoryAccessDataType storeType = GetMemoryDataType(storeInstruction);

            extraText += String.Format(CultureInfo.CurrentCulture,
                ", {0} to {1}", storeType.ToString(), loadType.ToString());

            if (storeInstruction.Opcode == 0x9181fff8 && loadInstruction.Opcode == 0x8181fff8)
            {
                extraText += String.Format(CultureInfo.CurrentCulture, ", function prologue/epilogue");
            }

            newPenalty._ExtraText = "\t" + extraText + "\r\n";
            tsLists[(int)ETimeSinks.LoadHitStore].Add(newPenalty);

        } // foreach iar in memory.LoadHitStores.Keys

        // Assume any not fetched data was fetched by the i-fetch, for attribution purposes.
        // If we do not do this, we can end up with some cache lines attributed to usage by us
        // instead of the i-fetch hardware.
        foreach (CacheLine cacheLine in memory.dLines.Values)
        {
            uint nbytesWastedL1 = cacheLine.LoadedBandwidthWastedL1;
            if (nbytesWastedL1 != 0)
            {
                cacheLine._fetchInstructionL1.AddL1WastedBandwidth((int)nbytesWastedL1);
            }
            uint nbytesWastedL2 = cacheLine.LoadedBandwidthWastedL2;
            if (nbytesWastedL2 != 0)
            {
                cacheLine._fetchInstructionL2.AddL2WastedBandwidth((int)nbytesWastedL2);
            }

        }

        // find issues where there are instructions with big costs

        IList<KeyValuePair<uint, Instruction>> sortedList = traceReader.GetSortedOpcodeList();
        foreach (KeyValuePair<uint, Instruction> instPair in sortedList)
        {

            Instruction instruction = instPair.Value;

            // uncached loads
            if (instruction._UncachedReadCount != 0)
            {
                int c = instruction._UncachedReadCount * 600;
                Penalty newPenalty = new Penalty(ETimeSinks.UncachedRead, c, instruction._Address, instruction._UncachedReadCount);
                tsLists[(int)ETimeSinks.UncachedRead].Add(newPenalty);
            }

            // uncached stores
            if (instruction._UncachedWriteCount != 0)
            {
                int c = instruction._UncachedWriteCount * 20;
                Penalty newPenalty = new Penalty(ETimeSinks.UncachedWrite, c, instruction._Address, instruction._UncachedWriteCount);
                tsLists[(int)ETimeSinks.UncachedWrite].Add(newPenalty);
            }

            // bad write-combine stores
            if (instruction._BadWriteCombinedWriteCount != 0)
            {
                int c = instruction._BadWriteCombinedWriteCost;
                Penalty newPenalty = new Penalty(ETimeSinks.BadWriteCombinedWrite, c, instruction._Address, instruction._BadWriteCombinedWriteCount);
                
                if (instruction.MemoryAccess._Size < 4)
                {
                    newPenalty._ExtraText = "\tWrites smaller than four bytes\r\n";
                }
                else
                {
                    newPenalty._ExtraText = "\tWrites not adjacent\r\n";                    
                }

                tsLists[(int)ETimeSinks.BadWriteCombinedWrite].Add(newPenalty);
            }

                        // misaligned
            if (instruction._MisalignedCount > 2)
            {
                int c = instruction._MisalignedCount * 50;
                Penalty newPenalty = new Penalty(ETimeSinks.Misaligned, c, instruction._Address, instruction._MisalignedCount);
                tsLists[(int)ETimeSinks.Misaligned].Add(newPenalty);
            }

            // ERAT misses
            if (instruction._dEratMisses > 2)
            {
                int c = instruction._dEratMisses * 40;
                Penalty newPenalty = new Penalty(ETimeSinks.EratD, c, instruction._Address, instruction._dEratMisses);
                tsLists[(int)ETimeSinks.EratD].Add(newPenalty);
            }
            if (instruction._iEratMisses > 2)
            {
                int c = instruction._iEratMisses * 40;
                Penalty newPenalty = new Penalty(ETimeSinks.EratI, c, instruction._Address, instruction._iEratMisses);
                tsLists[(int)ETimeSinks.EratI].Add(newPenalty);
            }

            // primary data cache misses
            if (instruction._L1dMisses > 2)
            {
                int c = instruction._L1dMisses * 40;
                Penalty newPenalty = new Penalty(ETimeSinks.L1d,
                    c, instruction._Address, instruction._L1dMisses);
                double percentUsed = instruction._L1WastedBandwidth * 100.0 / (instruction._L1dMisses * 128);
                newPenalty._ExtraText = String.Format(CultureInfo.CurrentCulture,
                    "\t{0:f1}% of data fetched by this instruction was used\r\n",
                    100 - percentUsed);
                tsLists[(int)ETimeSinks.L1d].Add(newPenalty);
            }

            // primary instruction cache misses
            if (instruction._L1iMisses > 2)
            {
                int c = instruction._L1iMisses * 40;
                Penalty newPenalty = new Penalty(ETimeSinks.L1i, c, instruction._Address, instruction._L1iMisses);
                tsLists[(int)ETimeSinks.L1i].Add(newPenalty);
            }

            // secondary cache misses
            if (instruction._L2dMisses + instruction._L2iMisses > 2)
            {
                int c = (instruction._L2dMisses + instruction._L2iMisses) * 610;
                Penalty newPenalty = new Penalty(ETimeSinks.L2, c, instruction._Address,
                    instruction._L2dMisses + instruction._L2iMisses);

                if (instruction._L2dMisses != 0)
                {
                    double percentUsed = instruction._L2WastedBandwidth * 100.0 / (instruction._L2dMisses * 128);
                    newPenalty._ExtraText = String.Format(CultureInfo.CurrentCulture,
                        "\t{0:f1}% of data fetched by this instruction was used\r\n",
                        100 - percentUsed);
                }

                tsLists[(int)ETimeSinks.L2].Add(newPenalty);  
            }

            // look for expensive fp and vmx issues
            if (instruction._ExecutionCount > 2)
            {

                // fcmpu is not pipelined, and stalls the FPU for ~30 cycles
                if (instruction.Category == InstructionCategory.fcmp ||
                    instruction.IsAttributePresent(StatisticsCounter.VmxCompareRecordingInstructions))
                {
                    int c = instruction._ExecutionCount * 30;
                    Penalty newPenalty = new Penalty(ETimeSinks.fcmpVcmp, 
                        c, instruction._Address, instruction._ExecutionCount);
                    tsLists[(int)ETimeSinks.fcmpVcmp].Add(newPenalty);    

                    if (instruction.Category == InstructionCategory.fcmp)
                    {
                        newPenalty._ExtraText = "\tFloat compare\r\n";
                    }
                    else
                    {
                        newPenalty._ExtraText = "\tVector compare recording form\r\n";
                    }
                }

                // fdiv and fdivs are not pipelined, and stall the FPU for ~75 cycles
                if (instruction.Category == InstructionCategory.fdiv)
                {
                    int c = instruction._ExecutionCount * 75;
                    Penalty newPenalty = new Penalty(ETimeSinks.fdiv, 
                        c, instruction._Address, instruction._ExecutionCount);
                    tsLists[(int)ETimeSinks.fdiv].Add(newPenalty);  
                }

                // fsqrt and fsqrts are not pipelined, and stall the FPU for ~85 cycles
                if (instruction.Category == InstructionCategory.fsqrt)
                {
                    int c = instruction._ExecutionCount * 85;
                    Penalty newPenalty = new Penalty(ETimeSinks.fsqrt,
                        c, instruction._Address, instruction._ExecutionCount);
                    tsLists[(int)ETimeSinks.fsqrt].Add(newPenalty);
                }

                // integer divides are not pipelined, and stall the IU once for every other instruction, for ~18 cycles
                if (instruction.Category == InstructionCategory.idiv)
                {
                    int c = instruction._ExecutionCount * 18;
                    Penalty newPenalty = new Penalty(ETimeSinks.idiv, 
                        c, instruction._Address, instruction._ExecutionCount);
                    tsLists[(int)ETimeSinks.idiv].Add(newPenalty);  
                }

                // integer multiplies stall for 11 cycles and delay subsequent integer instructions
                if (instruction.Category == InstructionCategory.imul)
                {
                    int c = instruction._ExecutionCount * 11;
                    Penalty newPenalty = new Penalty(ETimeSinks.imul, 
                        c, instruction._Address, instruction._ExecutionCount);
                    tsLists[(int)ETimeSinks.imul].Add(newPenalty);
                }                

                // some immediates shift, and most register-form shifts stall the IU for 16 cycles
                // this doesn't include all the instructions that shift, just the ones that are known for sure
                // to stall the IU for a long time
                if (instruction.Category == InstructionCategory.sraw)
                {
                    int c = instruction._ExecutionCount * 16;
                    Penalty newPenalty = new Penalty(ETimeSinks.sraw,
                        c, instruction._Address, instruction._ExecutionCount);
                    tsLists[(int)ETimeSinks.sraw].Add(newPenalty);  
                }

                // bctr is an always-taken indirect branch; it's well predicted only if it doesn't change
                if (instruction._IsBranchToCtr)
                {
                    int c = instruction._ExecutionCount * 20;
                    Penalty newPenalty = new Penalty(ETimeSinks.mispredict,
                        c, instruction._Address, instruction._ExecutionCount);

                    newPenalty._ExtraText = String.Format(CultureInfo.CurrentCulture,
                        "\tBctr mispredict, branch target is {0:s} of the time",
                        instruction._BranchTargets.GetTopIarDescription());

                    int n;
                    int d;
                    instruction._BranchTargets.GetTopIar(out n, out d);
                    if (n == d)
                    {
                        try
                        {
                            Instruction i0 = traceReader.GetInstruction(instruction.Address - 12);
                            Instruction i1 = traceReader.GetInstruction(instruction.Address - 8);
                            Instruction i2 = traceReader.GetInstruction(instruction.Address - 4);

                            if (
                                (i0.Opcode & 0xffff0000) == 0x3d620000 && // addis r11, r2, offset_hi
                                (i1.Opcode & 0xffff0000) == 0x396b0000 && // addi r11, r11, offset_low
                                i2.Opcode == 0x7d6903a6                   // mtctr r11
                                )
                            {
                                newPenalty._ExtraText += ", DLL thunk";
                            }

                        }
                        catch (Exception)
                        {
                            // Prevent SEH unhandled exceptions since we don't check for trace data boundaries when grabbing these instructions
                        }
                    }

                    newPenalty._ExtraText += "\r\n";
                    tsLists[(int)ETimeSinks.mispredict].Add(newPenalty);  
                }

                // mispredict; really should only be for conditional branches
                else if (instruction._MispredictCount > 2)
                {
                    int c = instruction._MispredictCount * 20;
                    Penalty newPenalty = new Penalty(ETimeSinks.mispredict, 
                        c, instruction._Address, instruction._MispredictCount);

                    newPenalty._ExtraText = String.Format(CultureInfo.CurrentCulture,
                        "\tConditional branch mispredict, {0:f1}% of the time\r\n", instruction._MispredictCount * 100.0 / instruction._ExecutionCount);

                    tsLists[(int)ETimeSinks.mispredict].Add(newPenalty);  
                }
            } // if instruction._ExecutionCount > 2

        } // foreach instruction

        // populate the first two categories - the top 1000 overall, and the top 1000 excluding
        // cache issues, which are often relatively cheap compared with non-cache issues
        // also sort each category
        for (int cat = (int)ETimeSinks.L2; cat < 19; cat++)
        {
            foreach (Penalty penalty in tsLists[cat])
            {
                tsLists[(int)ETimeSinks.All].Add(penalty);
            }

            if (cat < (int)ETimeSinks.L2 || cat > (int)ETimeSinks.EratI)
            {
                foreach (Penalty penalty in tsLists[cat])
                {
                    tsLists[(int)ETimeSinks.AllExceptCachePenalties].Add(penalty);
                }
            }
            tsLists[cat].Sort();
        }
        tsLists[(int)ETimeSinks.All].Sort();
        tsLists[(int)ETimeSinks.AllExceptCachePenalties].Sort();

        IList<Penalty>[] retVal = new IList<Penalty>[19]; 
        for (int i = 0; i < 19; i++)
        {
            retVal[i] = tsLists[i].AsReadOnly();
        }

        return Array.AsReadOnly(retVal);
    } // GetTimeSinks


    /// <summary>
    /// A string that describes the top issues in a given set if traces.
    /// </summary>
    /// <param name="traceReader">The trace reader that we"ve read the traces in with.</param>
    /// <param name="memory">The memory object that contains memory cache information gathered for these traces.</param>
    /// <returns>A string describing the top issues for a bunch of traces.</returns>
    public static string TopIssuesReportString(TraceReader traceReader, Memory memory)
    {
        return TopIssuesReportString(traceReader, memory, 5);
    }


    /// <summary>
    /// A string that describes the top issues in a given set if traces.
    /// </summary>
    /// <param name="traceReader">The trace reader that we"ve read the traces in with.</param>
    /// <param name="memory">The memory object that contains memory cache information gathered for these traces.</param>
    /// <param name="maximumItems">The maximum number of top issues to include in each category.</param>
    /// <returns>A string describing the top issues for a bunch of traces.</returns>
    public static string TopIssuesReportString(TraceReader traceReader, Memory memory, int maximumItems)
    {
        IList<IList<Penalty>> timeSinks = ReportBuilder.GetTimeSinks(traceReader, memory);

        StringBuilder sb = new StringBuilder();
       
        for (int cat = 0; cat < 19; cat++)
        {
            int maxItemsForThis = maximumItems;
            if (cat == 0)
            {
                maxItemsForThis *= 2;
            }

            string description = ReportBuilder.PenaltyNames[cat];

            String s = String.Format(CultureInfo.CurrentCulture,
                "\r\n       Top {0:d} entries in the {1:s} category", maxItemsForThis, description);
            sb.AppendLine(s);
            
            StringBuilder nameBuilder = new StringBuilder(1000);
            for (int i = 0; i < timeSinks[cat].Count && i < maxItemsForThis; i++)
            {
                Penalty timeSink = timeSinks[cat][i];
                string tsName = PenaltyNames[(int)timeSink._PenaltyType];
                string result = String.Format(CultureInfo.CurrentCulture,
                    "{0:s} at inst {1:x8}, estimated cost from {2:d} occurrences is {3:d}\r\n", 
                    tsName, timeSink._Address, timeSink._Count, timeSink._Cost);
                if (timeSink._ExtraText.Length > 0)
                {
                    result += timeSink._ExtraText;
                }

                uint[] iarAlias = new uint[1];
                NativeMethods.DescribeAddress(timeSink._Address, AddressCategory.Detailed, iarAlias, nameBuilder, nameBuilder.Capacity);
                string iarDescription = nameBuilder.ToString();
                if (iarDescription.Length > 0)
                {
                    result += String.Format(CultureInfo.CurrentCulture, "{0:s}", iarDescription);
                }

                sb.Append(result);
            }
            sb.AppendLine("");
        } // cat = 0...PenaltyNames.Length

        return sb.ToString();
    } // TopIssuesReportString


    /// <summary>
    /// A string that describes the overall performance of a given set of traces.
    /// </summary>
    /// <param name="traceReader">The trace reader that we"ve read the traces in with.</param>
    /// <param name="memory">The memory object that contains memory cache information gathered for these traces.</param>
    /// <returns>A string describing the overall performance of the traces.</returns>
    public static string StandardReportString(TraceReader traceReader, Memory memory)
    {
        StandardReportOptions options = StandardReportOptions.Default;
        return StandardReportString(traceReader, memory, options);
    }


    /// <summary>
    /// A string that describes the overall performance of a given set of traces.
    /// </summary>
    /// <param name="traceReader">The trace reader that we"ve read the traces in with.</param>
    /// <param name="memory">The memory object that contains memory cache information gathered for these traces.</param>
    /// <param name="options">Options describing what kind of string to return.</param>
    /// <returns>A string describing the overall performance of the traces.</returns>
    public static string StandardReportString(TraceReader traceReader, Memory memory, StandardReportOptions options)
    {
        Statistics statistics = traceReader.Statistics;
        StringBuilder sb = new StringBuilder();

        sb.AppendFormat("{0:d} total instructions executed\r\n", statistics._InstructionsRead);

        IList<KeyValuePair<uint, Instruction>> orderedOpcodes = traceReader.GetSortedOpcodeList();
        if (orderedOpcodes.Count > 0)
        {
            uint minIar = orderedOpcodes[0].Key;
            uint maxIar = orderedOpcodes[orderedOpcodes.Count - 1].Key;
            sb.AppendFormat("{0,10:d} unique instructions, from 0x{1:x8} to 0x{2:x8}\r\n", traceReader._OpcodeMap.Count, minIar, maxIar);
        }
        sb.AppendFormat("{0,10:d} unique instruction cache lines referenced\r\n", memory.iLines.Count);
        sb.AppendFormat("{0,10:d} L1 I-cache misses\r\n", memory.L1iCache.NumCacheMisses);
        sb.AppendFormat("{0,10:d} unique 4K I-ERAT pages referenced\r\n", memory.iErat.NumLinesReferenced);
        sb.AppendFormat("{0,10:d} I-ERAT misses\r\n", memory.iErat.NumCacheMisses);
        if (statistics._InstructionsRead > 0)
        {
            CachelineUsage used = memory.GetInstructionCacheUsage();
            uint instructionsRead = used.BytesUsed / 4;
            if (instructionsRead != 0)
            {
                sb.AppendFormat("{0,10:f2}% L1 I-cache misses per instruction\r\n", memory.L1iCache.NumCacheMisses / (.01 * statistics._InstructionsRead));
                double instructionsPerCacheline = (double)traceReader._OpcodeMap.Count / memory.iLines.Count;
                sb.AppendFormat("{0,10:f2} instructions executed per cache line, {1:f2}%\r\n",
                    instructionsPerCacheline, instructionsPerCacheline * 100.0 / (memory.L2Cache.LineSize / 4));
            }
        }

        sb.AppendFormat("{0,10:d} function calls taken", statistics.GetCounter(StatisticsCounter.BranchAndLinkInstructions));
        if (statistics.GetCounter(StatisticsCounter.CallTracingResets) != 0)
        {
            sb.AppendFormat(", {0:d} call stack resets needed when generating function data",
                statistics.GetCounter(StatisticsCounter.CallTracingResets));
        }
        sb.AppendLine("");
        sb.AppendLine("");

        uint totalMemoryAccesses = statistics._InstructionsRead - statistics._MemoryAccessCounts[(int)MemoryAccessCategory.None];
        sb.AppendFormat("{0:d} memory accesses\r\n", totalMemoryAccesses);
        sb.AppendFormat("{0,10:d} unique byte addresses referenced\r\n", memory.GetDataCacheUsage(false).BytesUsed);
        sb.AppendFormat("{0,10:d} unique data addresses referenced\r\n", memory.DataAddressesReferenced.Count);
        sb.AppendFormat("{0,10:d} L2 misses for data\r\n", memory.L2Cache.NumDataMisses);
        CachelineUsage usedL2Data = memory.GetDataCacheUsage(true);
        sb.AppendFormat("{0,10:d} unique L2 data cache lines referenced\r\n", usedL2Data.CacheLinesUsed);
        sb.AppendFormat("{0,10:d} L1 D-cache misses\r\n", memory.L1dCache.NumCacheMisses);
        sb.AppendFormat("{0,10:d} unique 4K D-ERAT pages referenced\r\n", memory.dErat.NumLinesReferenced);
        sb.AppendFormat("{0,10:d} D-ERAT misses\r\n", memory.dErat.NumCacheMisses);
        uint reads = statistics._MemoryAccessCounts[(int)MemoryAccessCategory.Read];
        if (reads != 0)
        {
            sb.AppendFormat("{0,10:f2}% L1 D-cache misses per read\r\n", (memory.L1dCache.NumCacheMisses / (.01 * reads)));
        }

        if (usedL2Data.CacheLinesUsed != 0)
        {
            double bytesPerCacheline = (double)usedL2Data.BytesUsed / usedL2Data.CacheLinesUsed;
            sb.AppendFormat("{0,10:f2} bytes referenced per L2 cache line, {1:f2}%\r\n",
                bytesPerCacheline, bytesPerCacheline * 100.0 / memory.L2Cache.LineSize);
        }

        sb.AppendLine("");
        sb.AppendLine("TLB statistics:");
        sb.AppendFormat("{0,10:d} unique 4-KB pages referenced\r\n", memory.PagesReferenced4KB.Count);
        sb.AppendFormat("{0,10:d} unique 64-KB pages referenced\r\n", memory.PagesReferenced64KB.Count);
        sb.AppendFormat("{0,10:d} unique 16-MB pages referenced\r\n", memory.PagesReferenced16MB.Count);
        int tlbPagesUsed = memory.PagesReferenced4KB.Count + memory.PagesReferenced64KB.Count + memory.PagesReferenced16MB.Count;
        if (tlbPagesUsed > 1024)
        {
            sb.AppendFormat("{0,10:d} TLB pages used (1024 entries available).\r\n", tlbPagesUsed);
            sb.AppendFormat("           Use large pages to avoid excess TLB misses.\r\n");
        }
        sb.AppendFormat("{0,10:d} TLB misses\r\n", memory.Tlb.NumCacheMisses);
       
        sb.AppendLine("");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetMemoryAccessCounter(MemoryAccessCategory.Read), statistics, "read");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetMemoryAccessCounter(MemoryAccessCategory.Write), statistics, "write");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetMemoryAccessCounter(MemoryAccessCategory.Touch), statistics, "touch");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetMemoryAccessCounter(MemoryAccessCategory.Flush), statistics, "flush");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetMemoryAccessCounter(MemoryAccessCategory.Zero), statistics, "dcbz");

        sb.AppendLine("");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.CallcapInstructions), statistics, "callcap");
        if (statistics.GetCounter(StatisticsCounter.CallcapInstructions) != 0)
        {
            sb.AppendLine("    Warning: /callcap alters code generation. Tracing should be done on non-callcap builds");                    
        }

        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.BranchInstructions), statistics, "branch");
        string extraText = "";
        if (statistics.GetCounter(StatisticsCounter.ConditionalBranchInstructions) > 0)
        {
            extraText = String.Format(CultureInfo.CurrentCulture,
                ", {0:f2}% mispredicted ({1} total)", 
                statistics.GetCounter(StatisticsCounter.BranchDirectionMispredicts) * 100.0 /
                statistics.GetCounter(StatisticsCounter.ConditionalBranchInstructions),
                statistics.GetCounter(StatisticsCounter.BranchDirectionMispredicts));
        }
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.ConditionalBranchInstructions), statistics, "conditional branch", extraText);
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.SystemCallInstructions), statistics, "system call");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.BctrInstructions), statistics, "bctr");
        uint atomicOps = statistics.GetCounter(StatisticsCounter.LarxInstructions) + statistics.GetCounter(StatisticsCounter.StcxInstructions);
        ReportBuilder.PrintInstructionCount(sb, atomicOps, statistics, "larx/stcx");

        sb.AppendLine("");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FloatInstructions), statistics, "float");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FloatMathInstructions), statistics, "float math");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FcmpInstructions), statistics, "fcmp");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FdivInstructions), statistics, "fdiv(s)");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FsqrtInstructions), statistics, "fsqrt(s)");
        if ((options & StandardReportOptions.FloatDetail) == StandardReportOptions.FloatDetail)
        {
            sb.AppendLine("");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FmulInstructions), statistics, "fmul");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FmaddInstructions), statistics, "fmadd");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FaddInstructions), statistics, "fadd");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FrspInstructions), statistics, "frsp");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FnegInstructions), statistics, "fneg");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FmrInstructions), statistics, "fmr");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FabsInstructions), statistics, "fabs");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FconvertInstructions), statistics, "float convert");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FmoveSpecialInstructions), statistics, "float move special");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FselInstructions), statistics, "fsel");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FresInstructions), statistics, "fres");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.FrsqrteInstructions), statistics, "frsqrte");
        }

        sb.AppendLine("");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.IntMulInstructions), statistics, "int mul");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.IntDivInstructions), statistics, "int div");

        sb.AppendLine("");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxInstructions), statistics, "vmx");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxLoadInstructions), statistics, "vmx load");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxStoreInstructions), statistics, "vmx store");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxSimpleInstructions), statistics, "vmx simple");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxFloatInstructions), statistics, "vmx float");
        ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxPermuteInstructions), statistics, "vmx permute");
        if ((options & StandardReportOptions.VMXMathDetail) == StandardReportOptions.VMXMathDetail)
        {
            sb.AppendLine("");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxCompareInstructions), statistics, "vmx compare");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxCompareRecordingInstructions), statistics, "vmx compare recording form");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxConvertInstructions), statistics, "vmx convert");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxRoundInstructions), statistics, "vmx round");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxMulInstructions), statistics, "vmx mulfp");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxMaddInstructions), statistics, "vmx maddfp");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxMsumInstructions), statistics, "vmx msumfp");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxResInstructions), statistics, "vmx refp");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxRsqrteInstructions), statistics, "vmx rsqrtefp");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxExpteInstructions), statistics, "vmx exptefp");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxLogeInstructions), statistics, "vmx logefp");
        }
        if ((options & StandardReportOptions.VMXMiscDetail) == StandardReportOptions.VMXMiscDetail)
        {
            sb.AppendLine("");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.Vmx128Instructions), statistics, "vmx 128");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxVpermInstructions), statistics, "vmx vperm");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxVrlimiInstructions), statistics, "vmx vrlimi");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxD3DFormatInstructions), statistics, "vmx d3d");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxSaturatedMathInstructions), statistics, "vmx saturated math");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxModuloMathInstructions), statistics, "vmx modulo math");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxCarryMathInstructions), statistics, "vmx carry math");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxMisalignedLoadInstructions), statistics, "vmx load misaligned");
            ReportBuilder.PrintInstructionCount(sb, statistics.GetCounter(StatisticsCounter.VmxMisalignedStoreInstructions), statistics, "vmx store misaligned");
        }


        return sb.ToString();
    } // StandardReportString()


    /// <summary>
    /// A bunch of strings that describe the top time sinks for the given traces.
    /// </summary>
    public static readonly string[] PenaltyNames =
    {
        "Top 1000 Penalties",
        "Top 1000 Non-Cache Penalties",
        "L2 Cache Miss",
        "L1 Data Miss",
        "L1 Instruction Miss",
        "ERAT Data Miss",
        "ERAT Instruction Miss",
        "Load-hit-store",
        "Uncached/write-combined read",
        "Uncached write",
        "Bad write-combined write",
        "Misaligned access",
        "fcmp or vcmp.",
        "fdiv",
        "fsqrt",
        "int div",
        "int mul",
        "sraw, etc.",
        "Mispredicts",
    };


    /// <summary>
    /// Returns an array that describes the hard-coded source map locations.
    /// </summary>
    /// <param name="traceReader">The trace reader that we've read the traces in with.</param>
    /// <param name="rpDelegate">The progress delegate that allows us to update a UI with our progress.</param>
    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
    public static string[] MapSourceCode(TraceReader traceReader, ReportProgressDelegate rpDelegate, bool isInternal)
    {
        if (!(traceReader.SourceFiles is null))
        {
            return traceReader.SourceFiles;
        }

        StringBuilder sourceNameBuilder = new StringBuilder(1000);

        Statistics statistics = traceReader.Statistics;

        int instructionCount = 0;

        foreach(KeyValuePair<uint, Instruction> instructionPair in traceReader._OpcodeMap)
        {
            if (((instructionCount++) % 1000) == 0 && rpDelegate != null)
            {
                rpDelegate((0.5f + 0.25f * instructionCount / traceReader._OpcodeMap.Count));
            }
            int sourceLine = -1;

            NativeMethods.MapAddress(instructionPair.Key, sourceNameBuilder, sourceNameBuilder.Capacity, ref sourceLine);

            if (sourceLine != -1)
            {
                string sourceName = sourceNameBuilder.ToString();

                if (!isInternal)
                {
                    string sourceNameLowercase = sourceName.ToLower(CultureInfo.InvariantCulture);

                    // If this is an internal source path, skip source mapping since we don't want to expose the internal names
                    if (sourceNameLowercase.StartsWith(@"d:\xenon"))
                    {
                        continue;
                    }
                }

                int sourceFileNumber;
                if (!statistics.SourceFiles.ContainsKey(sourceName))
                {
                    sourceFileNumber = statistics.SourceFiles.Count;
                    statistics.SourceFiles.Add(sourceName, sourceFileNumber);
                }
                else
                {
                    sourceFileNumber = statistics.SourceFiles[sourceName];
                }

                Instruction inst = instructionPair.Value;
                inst._SourceLine = sourceLine;
                inst._SourceFile = sourceFileNumber;
            }
            else
            {
                Instruction inst = instructionPair.Value;
                inst._SourceLine = -1;
                inst._SourceFile = -1;
            }

        } // instructionPair in opcodeMap

        string[] sourceFiles = new String[statistics.SourceFiles.Keys.Count];
        statistics.SourceFiles.Keys.CopyTo(sourceFiles, 0);
        traceReader.SourceFiles = sourceFiles;

        return sourceFiles;

    } // MapSourceCode


    /// <summary>
    /// Prepares all the instructions for assembler output before any output has happened.
    /// This is needed because we want to know how wide of a column the counts need, for instance.
    /// </summary>
    /// <param name="traceReader">The trace reader that we've read the traces in with.</param>
    /// <param name="rpDelegate">The progress delegate that allows us to update a UI with our progress.</param>
    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
    public static void PrepareOpcodesReportString(TraceReader traceReader, ReportProgressDelegate rpDelegate)
    {
        PrepareOpcodesReportString(traceReader, rpDelegate, 0);
    }

    /// <summary>
    /// Prepares all the instructions for assembler output before any output has happened.
    /// This is needed because we want to know how wide of a column the counts need, for instance.
    /// </summary>
    /// <param name="traceReader">The trace reader that we've read the traces in with.</param>
    /// <param name="rpDelegate">The progress delegate that allows us to update a UI with our progress.</param>
    /// <param name="optionFlags">What kind of reports to prepare for.</param>
    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
    public static void PrepareOpcodesReportString(TraceReader traceReader, ReportProgressDelegate rpDelegate, DisassemblyOptions optionFlags)
    {
        if (!traceReader.HasFormattedDisassembly)
        {
            NativeMethods.Disasm_CountFieldSizes();

            uint lastSymbolIar = 0;
            string lastSymbol = "";
            StringBuilder symbolBuilder = new StringBuilder(1000);

            List<KeyValuePair<uint, Instruction>>
                sortedList = traceReader.GetSortedOpcodeList();

            sortedList.Reverse();

            int instructionCount = 0;

            uint MaxExecutionCount = 0;
            foreach (KeyValuePair<uint, Instruction> instPair in sortedList)
            {
                uint iar = instPair.Key;

                if (((instructionCount++) % 1000) == 0 && rpDelegate != null)
                {
                    rpDelegate((instructionCount * 0.5f / sortedList.Count));
                }

                if (lastSymbol.Length > 0 && iar < lastSymbolIar)
                {
                    lastSymbolIar = 0;
                    lastSymbol = "";
                }

                if (lastSymbol.Length == 0)
                {
                    uint[] iarAlias = new uint[1];
                    NativeMethods.DescribeAddress(iar, AddressCategory.SymbolOnly, iarAlias, symbolBuilder, symbolBuilder.Capacity);
                    lastSymbolIar = iarAlias[0];
                    lastSymbol = symbolBuilder.ToString();
                }

                Instruction instruction = instPair.Value;
                if (instruction._ExecutionCount > MaxExecutionCount)
                {
                    MaxExecutionCount = (uint)instruction._ExecutionCount;
                }

                StringBuilder destinationBuilder = new StringBuilder(2048);

                uint outputIar = iar;
                string commentStr = instruction.GetExtraComments();
                if ((optionFlags & DisassemblyOptions.ComparingMode) != 0)
                {
                    outputIar = 0;
                    commentStr = "";
                }

                NativeMethods.Disasm(
                    outputIar, instruction.Opcode, commentStr,
                    destinationBuilder, destinationBuilder.Capacity);

                if (lastSymbol.Length > 0 &&
                    iar == lastSymbolIar)
                {
                    instruction._Symbol = lastSymbol;
                }

            } // foreach instPair

            traceReader.MaxUsedDigits = 1;
            while (MaxExecutionCount > 9)
            {
                MaxExecutionCount /= 10;
                traceReader.MaxUsedDigits++;
            }

            traceReader.HasFormattedDisassembly = true;

        } // if !formattedDisassemblyDone
    }


    /// <summary>
    /// Returns a string describing all the instructions and attributes for the given traces.
    /// </summary>
    /// <param name="traceReader">The trace reader that we've read the traces in with.</param>
    /// <param name="memory">The memory object that contains memory cache information gathered for these traces.</param>
    /// <returns>A string describing all the instructions and attributes for the given traces.</returns>
    public static string DisassemblyReportString(TraceReader traceReader, Memory memory)
    {
        return DisassemblyReportString(traceReader, memory, null, false, DisassemblyOptions.LastEA);
    }

    /// <summary>
    /// Returns a string describing all the instructions and attributes for the given traces.
    /// </summary>
    /// <param name="traceReader">The trace reader that we've read the traces in with.</param>
    /// <param name="memory">The memory object that contains memory cache information gathered for these traces.</param>
    /// <param name="rpDelegate">The progress delegate that allows us to update a UI with our progress.</param>
    /// <param name="noSourceOnly"><c>true</c> if we should only generate output for opcodes that don't have source mappings; <c>false</c> otherwise.</param>
    /// <param name="optionFlags">What kind of report to produce.</param>
    /// <returns>A string describing all the instructions and attributes for the given traces.</returns>
    public static string DisassemblyReportString(TraceReader traceReader, Memory memory, ReportProgressDelegate rpDelegate, bool noSourceOnly, DisassemblyOptions optionFlags)
    {
        PrepareOpcodesReportString(traceReader, rpDelegate, optionFlags);

        if (noSourceOnly && traceReader.NoSourceDisassembly != null)
        {
            return traceReader.NoSourceDisassembly;            
        }

        Statistics statistics = traceReader.Statistics;
        StringBuilder sb = new StringBuilder();

        sb.AppendFormat(CultureInfo.CurrentCulture, 
            "{0:d} instructions executed, {1:d} unique opcodes.\r\n",
            statistics._InstructionsRead, traceReader._OpcodeMap.Count);
        sb.AppendFormat(CultureInfo.CurrentCulture, 
            "Trace starts at IAR of {0:x8}\r\n", traceReader.StartIar);
        sb.AppendLine("\r\n\tDumping opcodes:");

        bool first = false;

        string format;
        if ((optionFlags & DisassemblyOptions.UsedCount) == 0)
        {
            format = "{0:s}";
        }
        else if (first)
        {
            format =
                string.Format(CultureInfo.CurrentCulture,
                    "{{0:s}} ; {{1,{0:d}:d}} uses{{2:s}}",
                    traceReader.MaxUsedDigits);
        }
        else
        {
            format =
                string.Format(CultureInfo.CurrentCulture,
                    "{{0:s}} ; used {{1,{0:d}:d}} times{{2:s}}",
                    traceReader.MaxUsedDigits);
        }

        string symbol = "";
        uint totalInstructionCount = 0;
        uint currentBlockStart = 0;

        string prefixString = "";

        NativeMethods.Disasm_UseFieldSizes();

        IList<KeyValuePair<uint, Instruction>> sortedList = traceReader.GetSortedOpcodeList();

        int sourceLineOut = 1;
        foreach (char c in sb.ToString())
        {
            if (c == '\n')
            {
                sourceLineOut++;
            }
        }

        int instructionCount = 0;

        for (int i = 0; i < sortedList.Count; i++)
        {            
            if (((instructionCount++) % 1000) == 0 && rpDelegate != null)
            {
                rpDelegate(((i * 0.25f / sortedList.Count) + 0.75f));
            }

            KeyValuePair<uint, Instruction> instPair = sortedList[i];
            uint iar = instPair.Key;

            if (currentBlockStart == 0)
            {
                currentBlockStart = iar;
            }

            Instruction instruction = sortedList[i].Value;

            if (instruction._SourceFile != -1 && noSourceOnly)
            {
                continue;
            }

            int countThreshold = 0;
            if (instruction._ExecutionCount <= countThreshold)
            {
                continue;
            }

            if (instruction._Symbol != null)
            {
                sb.AppendFormat(CultureInfo.CurrentCulture, "\r\n\r\n{0:s}:\r\n", instruction._Symbol);
                sourceLineOut += 3;
            }

            if ((optionFlags & DisassemblyOptions.ComparingMode) != 0)
            {
                prefixString = String.Format(CultureInfo.CurrentCulture,
                    "{0:x8} ", instruction.Opcode);
            }
            else if (first)
            {
                prefixString = String.Format(CultureInfo.CurrentCulture,
                    "{0:x8}: ", iar);
            }
            else
            {
                prefixString = String.Format(CultureInfo.CurrentCulture,
                    "{0:x8}: {1:x8} ", iar, instruction.Opcode);
            }

            StringBuilder destinationBuilder = new StringBuilder(2048);

            uint outputIar = iar;

            string commentStr = instruction.GetExtraComments();
            if ((optionFlags & DisassemblyOptions.ComparingMode) != 0)
            {
                outputIar = 0;
                commentStr = "";
            }

            NativeMethods.Disasm(
                outputIar, instruction.Opcode, commentStr,
                destinationBuilder, destinationBuilder.Capacity);

            string disassembly = prefixString + 
                String.Format(CultureInfo.CurrentCulture, format,
                    destinationBuilder.ToString(), instruction._ExecutionCount,
                    instruction.CostDescription(symbol));

            string suffixString = ";";
            if ((optionFlags & DisassemblyOptions.UsedCount) != 0 || !string.IsNullOrEmpty(commentStr))
            {
                suffixString = ",";
            }
            if (instruction._MemAccess._Category != MemoryAccessCategory.None && (optionFlags & DisassemblyOptions.LastEA) != 0)
            {
                disassembly += String.Format(CultureInfo.CurrentCulture, 
                    "{0:s} last EA={1:x8}", suffixString, instruction._MemAccess._Address);
                suffixString = ",";
            }

            if (instruction._ChildInstructionCount != 0 && (optionFlags & DisassemblyOptions.Children) != 0)
            {
                disassembly += String.Format(CultureInfo.CurrentCulture,
                    "{0:s} children: {1:d} instr", suffixString, instruction._ChildInstructionCount);
                if (instruction._ChildCycleCount != 0)
                {
                    disassembly += String.Format(CultureInfo.CurrentCulture,
                        ", {0:d} cycles", instruction._ChildCycleCount);
                }
                suffixString = ",";
            }

            if ((optionFlags & DisassemblyOptions.LoadHitStores) != 0)
            {
                LoadHitStoreInfo loadHitStoreInfo;
                if (memory.LoadHitStores.TryGetValue(iar, out loadHitStoreInfo))
                {
                    disassembly += String.Format(CultureInfo.CurrentCulture,
                        "{0:s} lhs: count ~{1:d}, cost ~{2:d}, {3:s}", suffixString, loadHitStoreInfo.Count, loadHitStoreInfo.Cost, loadHitStoreInfo.GetWriteDescription());
                }
                suffixString = ",";
            }

            totalInstructionCount += (uint)instruction._ExecutionCount;

            if ((optionFlags & DisassemblyOptions.CacheMisses) != 0)
            {
                if (instruction.L2dMisses != 0)
                {
                    disassembly += String.Format(CultureInfo.CurrentCulture, "{0:s} {1:d} {2:s}", suffixString, instruction.L2dMisses, "L2 d-misses");
                }
                if (instruction.L2iMisses != 0)
                {
                    disassembly += String.Format(CultureInfo.CurrentCulture, "{0:s} {1:d} {2:s}", suffixString, instruction.L2iMisses, "L2 i-misses");
                }
                if (instruction.L1dMisses != 0)
                {
                    disassembly += String.Format(CultureInfo.CurrentCulture, "{0:s} {1:d} {2:s}", suffixString, instruction.L1dMisses, "L1 d-read-misses");
                }
                if (instruction.L1iMisses != 0)
                {
                    disassembly += String.Format(CultureInfo.CurrentCulture, "{0:s} {1:d} {2:s}", suffixString, instruction.L1iMisses, "L1 i-read-misses");
                }
                if (instruction._dEratMisses != 0)
                {
                    disassembly += String.Format(CultureInfo.CurrentCulture, "{0:s} {1:d} {2:s}", suffixString, instruction._dEratMisses, "D-ERAT misses");
                }
                if (instruction._iEratMisses != 0)
                {
                    disassembly += String.Format(CultureInfo.CurrentCulture, "{0:s} {1:d} {2:s}", suffixString, instruction._iEratMisses, "I-ERAT misses");
                }
                suffixString = ",";
            }

            if (noSourceOnly)
            {
                instruction._SourceLine = sourceLineOut;
            }

            disassembly = disassembly.Trim();
            sb.AppendLine(disassembly);
            sourceLineOut++;

            int next = i + 1;
            bool endOfBlock = true;
            uint nextInst = 0;

            if (next != sortedList.Count)
            {
                nextInst = sortedList[next].Key;

                if (!traceReader.IsBranchTarget(nextInst))
                {
                    endOfBlock = false;
                }

                if (nextInst != (iar + 4))
                {
                    endOfBlock = true;
                }
            }


            if (endOfBlock)
            {
                if (totalInstructionCount != 0)
                {
                    if ((optionFlags & DisassemblyOptions.UsedCount) != 0)
                    {
                        sb.AppendFormat(CultureInfo.CurrentCulture, "\tPrevious block executed {0:d} instructions\r\n", totalInstructionCount);
                    }
                    else
                    {
                        sb.Append("\r\n");
                    }
                    sourceLineOut++;
                    totalInstructionCount = 0;
                    currentBlockStart = 0;
                }
                if (nextInst > iar + 4)
                {
                    sb.AppendLine("");
                    sourceLineOut++;
                }

            } // if output newline

        } // foreach instruction in sortedList
       
        if (noSourceOnly)
        {
            traceReader.NoSourceDisassembly = sb.ToString();
            return traceReader.NoSourceDisassembly;
        }
        else
        {
            return sb.ToString();
        }
    } // DisassemblyReportString()


    /// <summary>
    /// Get a line of disassembly, as from the DisassemblyReportString, but for a single instruction.
    /// </summary>
    /// <param name="instruction">The instruction to return the string for.</param>
    /// <returns>The disassembly for the instruction.</returns>
    public static string GetDisassemblyLine(Instruction instruction)
    {
        StringBuilder destinationBuilder = new StringBuilder(2048);
        NativeMethods.Disasm(
            instruction._Address, instruction.Opcode, instruction.GetExtraComments(),
            destinationBuilder, destinationBuilder.Capacity);

        StringBuilder prefixString = new StringBuilder();
        prefixString.AppendFormat(CultureInfo.CurrentCulture, "{0:x8}: ", instruction._Address);

        return (prefixString.ToString() + destinationBuilder.ToString());
    } // GetDisassemblyLine


    /// <summary>
    /// Gets a detailed line of disassembly, as from the DisassemblyReportString, but for a single instruction.
    /// </summary>
    /// <param name="instruction">The instruction to return the string for.</param>
    /// <returns>The disassembly for the instruction.</returns>
    public static string GetDisassemblyLineDetailed(Instruction instruction)
    {
        StringBuilder destinationBuilder = new StringBuilder(2048);
        NativeMethods.Disasm(
            instruction._Address, instruction.Opcode, instruction.GetExtraComments(),
            destinationBuilder, destinationBuilder.Capacity);

        StringBuilder prefixString = new StringBuilder();
        prefixString.AppendFormat(CultureInfo.CurrentCulture, "{0:x8}: {1:x8} ", instruction._Address, instruction.Opcode);

        return (prefixString.ToString() + destinationBuilder.ToString());
    } // GetDisassemblyLineDetailed


    /// <summary>
    /// Returns a summary of the counts for each opcode (used to help better understand which opcodes were actually used).
    /// </summary>
    public static string OpcodeSummaryString(TraceReader traceReader, Memory memory, ReportProgressDelegate rpDelegate)
    {
        StringBuilder sb = new StringBuilder();

        IList<KeyValuePair<uint, Instruction>>
            sortedList = traceReader.GetSortedOpcodeList();

        Dictionary<string, int>
            opMap = new Dictionary<string, int>();

        Dictionary<string, string>
            opMap2 = new Dictionary<string, string>();
            
        foreach (KeyValuePair<uint, Instruction> instPair in sortedList)
        {
            uint iar = instPair.Key;
            Instruction instruction = instPair.Value;

            StringBuilder destinationBuilder = new StringBuilder(2048);
            NativeMethods.Disasm(
                iar, instruction.Opcode, "",
                destinationBuilder, destinationBuilder.Capacity);
            
            string attributes = "";

            if (instruction.IsAttributePresent(StatisticsCounter.BranchInstructions))
            {
                attributes += "branch ";
            }

            if (instruction.IsAttributePresent(StatisticsCounter.FloatInstructions))
            {
                attributes += "float ";
                if (instruction.Category == InstructionCategory.fcmp)
                {
                    attributes += "float-compare ";
                }
            }

            if (instruction.IsAttributePresent(StatisticsCounter.VmxInstructions))
            {
                attributes += "vmx ";
                if (instruction.IsAttributePresent(StatisticsCounter.VmxCompareRecordingInstructions))
                {
                    attributes += "vmx-compare-recording ";
                }
                else if (instruction.IsAttributePresent(StatisticsCounter.VmxCompareInstructions))
                {
                    attributes += "vmx-compare ";
                }
            }

            if (instruction.MemoryAccess.Category == MemoryAccessCategory.Read)
            {
                attributes += "load ";
            }
            else if (instruction.MemoryAccess.Category == MemoryAccessCategory.Write)
            {
                attributes += "store ";
            }
            else if (instruction.MemoryAccess.Category != MemoryAccessCategory.None)
            {
                attributes += "cache-control ";
            }

            string disassemblyText = destinationBuilder.ToString();

            string label = disassemblyText.Split(new char[] {' '})[0];

            if (label.EndsWith("128"))
            {
                label = label.Substring(0, label.Length - 3);
            }

            if (label.EndsWith("128."))
            {
                label = label.Substring(0, label.Length - 4) + ".";
            }

            if (label.EndsWith("+") || label.EndsWith("-"))
            {
                label = label.Substring(0, label.Length - 1);
            }

            string oldAttributes;
            if (opMap2.TryGetValue(label, out oldAttributes))
            {
                if (oldAttributes != attributes)
                {
                    opMap2[label] = "Inconsistency error!!!!!!";
                }
            }
            else
            {
                opMap2[label] = attributes;
            }
            
            int oldExecutionCount;
            opMap.TryGetValue(label, out oldExecutionCount);

            opMap[label] = oldExecutionCount + instruction._ExecutionCount;
        }

        foreach (string label in opMap.Keys)
        {
            sb.AppendFormat(CultureInfo.CurrentCulture, "{0,12:s}: {1,8:d} {2:s}\r\n",
                label, opMap[label], opMap2[label]);
        }

        return sb.ToString();
    } // OpcodeSummaryString


    /// <summary>
    /// The options for the variations on the disassembly report class.
    /// </summary>
    [Flags]
    public enum DisassemblyOptions
    {
        /// <summary>
        /// Increment with a count where applicable.
        /// </summary>
        UsedCount = 1,

        /// <summary>
        /// Whether or not to include the last effective address.
        /// </summary>
        LastEA = 2,

        /// <summary>
        /// Whether or not to include the child instruction count.
        /// </summary>
        Children = 4,

        /// <summary>
        /// Whether or not to include load-hit-store information.
        /// </summary>
        LoadHitStores = 8,

        /// <summary>
        /// Whether or not to include cache miss counts in the report.
        /// </summary>
        CacheMisses = 16,

        /// <summary>
        /// Make the output easier to use for comparing.
        /// </summary>
        ComparingMode = 32
    }


    /// <summary>
    /// The options forthe variations on the standard report.
    /// </summary>
    [Flags]
    public enum StandardReportOptions
    {
        /// <summary>
        /// Basic stats only, no float or VMX detail.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Include float detail - float counts for each opcode, etc.
        /// </summary>
        FloatDetail = 1,

        /// <summary>
        /// Include mid-level VMX detail, such as multiply-adds.
        /// </summary>
        VMXMathDetail = 2,

        /// <summary>
        /// Include misc VMX details, like the number of VPERMs and VRLIs.
        /// </summary>
        VMXMiscDetail = 4
    }


    /// <summary>
    /// Describes the type of data used by a memory access
    /// </summary>
    public enum MemoryAccessDataType
    {
        /// <summary>
        /// Used when we don't know, for instance if we don't read the type of instruction.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Used for normal integer access.
        /// </summary>
        Integer,

        /// <summary>
        /// Used float access.
        /// </summary>
        Float,
        
        /// <summary>
        /// Used on 128-bit vector access.
        /// </summary>
        Vector,
        
        /// <summary>
        /// Used to only count the types above.
        /// </summary>
        Count
    }


    /// <summary>
    /// Dumps the contents of the output cacheline list.
    /// </summary>
    /// <param name="traceReader">The trace reader that we've read the traces in with.</param>
    /// <param name="memory">The memory object that contains memory cache information gathered for these traces.</param>
    /// <returns>A string that contains a memory access map.</returns>
    public static string MemAccessMapReportString(TraceReader traceReader, Memory memory)
    {
        if (memory == null)
        {
            throw new ArgumentNullException("memory");
        }
        StringBuilder sb = new StringBuilder();

        if (traceReader != null)
        {
            Statistics statistics = traceReader.Statistics;
            sb.AppendFormat(CultureInfo.CurrentCulture, "{0,14:d} ({1,5:f2}%) read instructions\r\n", statistics._MemoryAccessCounts[(int)MemoryAccessCategory.Read], statistics._MemoryAccessCounts[(int)MemoryAccessCategory.Read] / (.01 * statistics._InstructionsRead));
            sb.AppendFormat(CultureInfo.CurrentCulture, "{0,14:d} ({1,5:f2}%) write instructions\r\n", statistics._MemoryAccessCounts[(int)MemoryAccessCategory.Write], statistics._MemoryAccessCounts[(int)MemoryAccessCategory.Write] / (.01 * statistics._InstructionsRead));
        }

        uint[] hitCounts = new uint[2 + memory.L2Cache.LineSize / 10];

        CachelineUsage used = memory.GetDataCacheUsage(true);
        if (used.CacheLinesUsed != 0)
        {
            double bytesPerCacheline = (double)used.BytesUsed / used.CacheLinesUsed;
            sb.AppendFormat(CultureInfo.CurrentCulture, "{0,10:f2} bytes referenced per L2 cache line, {1:f2}%\r\n",
                bytesPerCacheline, bytesPerCacheline * 100.0 / memory.L2Cache.LineSize);
        }
        sb.Append("Cacheline/4-KB page usage data: counts show unique bytes referenced per cache line (in hex).\r\n");
        sb.Append("Summary is \"readcount/write-count, low-IAR/high-IAR\" to show how many reads and writes\r\n");
        sb.Append("occurred per page, and what range of code referenced that page.\r\n");

        uint lastPage = ~0u - 1;

        PageTypes.EPageType lastTlbPageType = PageTypes.EPageType.Count;

        MemoryProtections lastCacheProtections = MemoryProtections.PAGE_NOCACHE | MemoryProtections.PAGE_WRITECOMBINE; // weird initial value to guarantee that we flag the first page as its own section

        SortedList memoryList = memory.GetPageList();

        foreach (uint pageKey in memoryList.Keys)
        {

            if (pageKey != lastPage + 1 && lastPage != ~0u - 1)
            {
                sb.AppendLine("...");
            }

            lastPage = pageKey;

            uint pageAddress = pageKey * 4096;
            PageTypes.EPageType currentTlbPageType = PageTypes.GetTlbPageType(pageAddress);

            if (lastTlbPageType != currentTlbPageType)
            {
                lastTlbPageType = currentTlbPageType;
                sb.AppendFormat(CultureInfo.CurrentCulture,
                    "\t<---- {0:s} ---->\r\n", PageTypes.GetTlbPageDescription(lastTlbPageType));
                lastCacheProtections = MemoryProtections.PAGE_NOCACHE | MemoryProtections.PAGE_WRITECOMBINE;
            }

            MemoryProtections cp = memory.GetCacheableFlags(pageAddress);
            if (lastCacheProtections != cp)
            {
                lastCacheProtections = cp;
                string cacheableText = "cacheable or unknown";
                if ((cp & MemoryProtections.PAGE_NOCACHE) != 0)
                {
                    cacheableText = "uncacheable";
                }
                if ((cp & MemoryProtections.PAGE_WRITECOMBINE) != 0)
                {
                    cacheableText = "write-combined";
                }

                sb.AppendFormat(CultureInfo.CurrentCulture,
                    "\t<---- {0:s} memory ---->\r\n", cacheableText);
            }

            sb.Append(String.Format(CultureInfo.CurrentCulture, "{0:x8}: ", pageAddress));

            SortedList cachelines = (SortedList)memoryList[pageKey];

            uint j = 0;
            uint minAddress = 0, maxAddress = 0;
            uint loadCount = 0;
            uint storeCount = 0;
            foreach (uint offset in cachelines.Keys)
            {
                uint zeroCount = offset & 0x1f;
                while (j < zeroCount)
                {
                    sb.Append("   ");
                    j++;
                }

                CacheLine cachePiece = (CacheLine)cachelines[offset];

                if (maxAddress == 0)
                {
                    minAddress = cachePiece.MinAddress;
                    maxAddress = cachePiece.MaxAddress;
                }
                else
                {
                    if (cachePiece.MinAddress < minAddress)
                    {
                        minAddress = cachePiece.MinAddress;
                    }
                    if (cachePiece.MaxAddress > maxAddress)
                    {
                        maxAddress = cachePiece.MaxAddress;
                    }
                }

                loadCount += cachePiece.ReadCount;
                storeCount += cachePiece.WriteCount;

                uint numBytes = cachePiece.GetBytesTouchedCount();
                uint hitCount = (numBytes + 10 - 1)/ 10;
                hitCounts[hitCount]++;

                sb.Append(String.Format(CultureInfo.InvariantCulture, "{0,2:x} ", numBytes));
                j++;

            } // offset in cachelines.Keys

            while (j < 32)
            {
                sb.Append("   ");
                j++;
            }

            sb.AppendFormat(CultureInfo.CurrentCulture, "{0,5:d}/{1,5:d}, ", loadCount, storeCount);
            sb.AppendFormat(CultureInfo.CurrentCulture, "{0:x8}-{1:x8}\r\n", minAddress, maxAddress);

        } // foreach pageKey


        sb.AppendFormat(CultureInfo.CurrentCulture, "\r\nCacheline usage histogram:\r\n");
        for (uint i = 0; i < hitCounts.Length; i++)
        {
            uint bytes = i * 10;
            if (i == 0)
            {
                sb.AppendFormat(CultureInfo.CurrentCulture, "{0,5:d} cache lines used {1:d} bytes\r\n", hitCounts[i], bytes);
            }
            else
            {
                uint lowbytes = (i == 0) ? 0 : bytes - 9;
                if (bytes > memory.L2Cache.LineSize)
                {
                    bytes = memory.L2Cache.LineSize;
                }
                sb.AppendFormat(CultureInfo.CurrentCulture, "{0,5:d} cache lines used {1:d}-{2:d} bytes\r\n", hitCounts[i], lowbytes, bytes);
            }
        }

        return sb.ToString();

    } // MemAccessMapReportString


    /// <summary>
    /// A delegate type used to report progress to a UI.
    /// </summary>
    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
    public delegate void ReportProgressDelegate(float fraction);

    /// <summary>
    /// A delegate type used to report progress to a UI.
    /// </summary>
    [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
    public delegate void ReportProgressRangeDelegate(float min, float max, float step);

} // class ReportBuilder

} // namespace TraceDumpEngine
