namespace TraceReport
{
    using System;
    using TraceDumpEngine;

    // The library's example: TraceReport <trace> reads a trace with its symbols, feeds every
    // instruction to the memory model, then prints every report.
    static class TraceReport
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("TraceReport <trace>");
                return 1;
            }

            try
            {
                using (TraceReader reader = new TraceReader(args[0], true))
                {
                    Memory memory = new Memory(reader.ProtectionFlags);
                    Instruction instruction;
                    while ((instruction = reader.ReadInstruction()) != null)
                    {
                        memory.AddCodeMemoryAccess(instruction);
                        memory.AddDataMemoryAccess(instruction.MemoryAccess, reader.InstructionsRead, instruction);
                    }

                    Console.Write(reader.SymbolStatus);
                    Console.WriteLine(ReportBuilder.StandardReportString(reader, memory));
                    Console.WriteLine(ReportBuilder.TopIssuesReportString(reader, memory));
                    Console.WriteLine("Source files:");
                    foreach (string file in ReportBuilder.MapSourceCode(reader, null, false))
                    {
                        Console.WriteLine(file);
                    }
                    Console.WriteLine(ReportBuilder.DisassemblyReportString(reader, memory));
                    Console.WriteLine(ReportBuilder.OpcodeSummaryString(reader, memory, null));
                    Console.WriteLine(ReportBuilder.MemAccessMapReportString(reader, memory));
                }
            }
            catch (BadTraceException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
