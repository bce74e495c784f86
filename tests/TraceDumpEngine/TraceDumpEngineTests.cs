using System.IO;
using TraceDumpEngine;
using Xunit;

namespace Tests.TraceDumpEngine
{
    public class TraceDumpEngineTests
    {
        // Feeds every instruction to a Memory as the library's callers do.
        static TraceReader Read(string path, out Memory memory, params Memory.Features[] disabled)
        {
            var reader = new TraceReader(path, true);
            memory = new Memory(reader.ProtectionFlags);
            foreach (Memory.Features feature in disabled)
                memory.DisableFeature(feature);
            for (Instruction i; (i = reader.ReadInstruction()) != null; )
            {
                memory.AddCodeMemoryAccess(i);
                memory.AddDataMemoryAccess(i.MemoryAccess, reader.InstructionsRead, i);
            }
            return reader;
        }

        [Fact]
        public void ExamplePrintsEveryReportForATraceInItsFolder()
        {
            string trace = Sample.Write();
            string output = Run.Program("TraceReport.exe", Path.GetDirectoryName(trace), "sample.trace");
            Assert.StartsWith("game.exe: symbols loaded from ./game.pdb\n26 total instructions executed\n", output);
            Assert.Contains("Uncached write at inst 82000010, estimated cost from 1 occurrences is 20\nmain+0x10 c:\\src\\game.cpp(12)\n", output);
            Assert.Contains("Source files:\nc:\\src\\game.cpp\nc:\\src\\util.cpp\n", output);
            Assert.Contains("func_b:\n82000080: 807f0000 lwz   r3, 0(r31); last EA=82008000\n", output);
            Assert.Contains("         lwz:        4 load \n", output);
            Assert.Contains("90000000:  4 ", output);
            Assert.Equal("Corrupt trace file: illegal opcode 0x00000000\n",
                Run.Program("TraceReport.exe", null, new TraceWriter(3, new[] { Sample.Game }, new uint[0]).Start(0x82000000).Raw(0).Save(trace)));
        }

        [Fact]
        public void StandardReportCountsInstructionsCallsAndMemory()
        {
            Memory memory;
            string report = ReportBuilder.StandardReportString(Read(Sample.Write(), out memory), memory).Replace("\r\n", "\n");
            Assert.Contains("26 total instructions executed\n        16 unique instructions, from 0x82000000 to 0x82000084\n", report);
            Assert.Contains("         2 function calls taken\n", report);
            Assert.Contains("8 memory accesses\n        12 unique byte addresses referenced\n         3 unique data addresses referenced\n", report);
            Assert.Contains("             3 (11.54%) conditional branch instructions, 0.00% mispredicted (0 total)\n", report);
        }

        [Fact]
        public void ReportsRunWithCacheLineUsageDisabled()
        {
            Memory memory;
            TraceReader reader = Read(Sample.Write(), out memory, Memory.Features.CacheLineUsage);
            string report = ReportBuilder.StandardReportString(reader, memory).Replace("\r\n", "\n");
            Assert.Contains("26 total instructions executed\n        16 unique instructions, from 0x82000000 to 0x82000084\n         0 unique instruction cache lines referenced\n", report);
            Assert.Contains("8 memory accesses\n         0 unique byte addresses referenced\n", report);
            Assert.Contains("Uncached write at inst 82000010", ReportBuilder.TopIssuesReportString(reader, memory));
            Assert.DoesNotContain("82008000:", ReportBuilder.MemAccessMapReportString(reader, memory));
        }

        [Fact]
        public void DisassemblyNamesFunctionsAndCountsChildren()
        {
            Memory memory;
            TraceReader reader = Read(Sample.Write(), out memory);
            string report = ReportBuilder.DisassemblyReportString(reader, memory, null, false,
                ReportBuilder.DisassemblyOptions.LastEA | ReportBuilder.DisassemblyOptions.Children | ReportBuilder.DisassemblyOptions.UsedCount).Replace("\r\n", "\n");
            Assert.Contains("26 instructions executed, 16 unique opcodes.\nTrace starts at IAR of 82000000\n", report);
            Assert.Contains("\nmain:\n82000000: 7c0802a6 mflr  r0 ; used 1 times\n82000004: 4800003d bl    0x82000040 ; used 1 times, children: 17 instr\n", report);
            Assert.Contains("82000008: 48000079 bl    0x82000080 ; used 1 times, children: 2 instr\n", report);
            Assert.Contains("82000044: 80bf0000 lwz   r5, 0(r31) ; used 3 times, last EA=82008000\n", report);
            Assert.Contains("82000058: 4e800020 blr   ; 82000008 ; used 1 times\n", report);
            Assert.Contains("\nfunc_a:\n", report);
            Assert.Equal("82000004: bl    0x82000040", ReportBuilder.GetDisassemblyLine(reader.GetInstruction(0x82000004)));
        }

        [Fact]
        public void SourceMapAndOpcodeSummaryAndMemoryMap()
        {
            Memory memory;
            TraceReader reader = Read(Sample.Write(), out memory);
            Assert.Equal(new[] { @"c:\src\game.cpp", @"c:\src\util.cpp" }, ReportBuilder.MapSourceCode(reader, null, false));
            Assert.Equal(21, reader.GetInstruction(0x8200004C).SourceLine);
            Assert.Equal(12, reader.GetInstruction(0x82000018).SourceLine);
            string summary = ReportBuilder.OpcodeSummaryString(reader, memory, null).Replace("\r\n", "\n");
            Assert.Contains("          bl:        2 branch \n", summary);
            Assert.Contains("         stw:        4 store \n", summary);
            Assert.Contains("       cmpwi:        3 \n", summary);
            string map = ReportBuilder.MemAccessMapReportString(reader, memory).Replace("\r\n", "\n");
            Assert.Contains("\t<---- cacheable or unknown memory ---->\n82008000:  4     4 ", map);
            Assert.Contains("4/    3, 82000044-82000080\n", map);
            Assert.Contains("\t<---- uncacheable memory ---->\n90000000:  4 ", map);
            Assert.Contains("0/    1, 82000010-82000010\n", map);
            Assert.Contains("    3 cache lines used 1-10 bytes\n", map);
        }

        [Fact]
        public void TopIssuesEndEachMispredictTextOnItsOwnLine()
        {
            string dir = Run.TempDir();
            File.WriteAllText(Path.Combine(dir, "game.pdb"), Sample.Game.SymbolFile(Sample.Symbols));
            var t = new TraceWriter(3, new[] { Sample.Game }, new uint[0]).Start(0x82000044);
            for (int i = 0; i < 4; i++)      // addi; bc 14,0 (predicted never taken) taken three times
                t.Exec(0x82000044, 0x38840001).Exec(0x82000048, 0x41C0FFFC, i < 3 ? 0x82000044u : 0x8200004Cu);
            Memory memory;
            string report = ReportBuilder.TopIssuesReportString(Read(t.Save(Path.Combine(dir, "t.trace")), out memory), memory).Replace("\r\n", "\n");
            Assert.Contains("\tConditional branch mispredict, 75.0% of the time\nfunc_a+0x8 c:\\src\\game.cpp(21)\n", report);
        }

        [Fact]
        public void CallStacksAndAddressesAreDescribedFromTheSymbolFile()
        {
            var reader = new TraceReader(Sample.Write(), true);
            Instruction i;
            do i = reader.ReadInstruction(); while (i.Address != 0x82000048);
            var text = new StringWriter();
            reader.GetCallStack(i.Address).WriteDescription(reader, text);
            Assert.Equal("82000048: func_a+8\r\n82000008: main+8", text.ToString());
            uint symbol;
            Assert.Equal("func_a", reader.DescribeAddress(0x82000048, AddressCategory.SymbolOnly, out symbol));
            Assert.Equal(0x82000040u, symbol);
            Assert.Equal("func_a+0x8 c:\\src\\game.cpp(21)\r\n", reader.DescribeAddress(0x82000048, AddressCategory.Detailed, out symbol));
            Assert.Equal("", reader.DescribeAddress(0x82001000, AddressCategory.SymbolOnly, out symbol));
            Assert.Equal(0u, symbol);
            Assert.True(reader.IsCrossFunctionBranch(reader.GetInstruction(0x82000004), reader.GetInstruction(0x82000040)));
        }

        [Fact]
        public void SymbolsWithAnotherGuidAreNotLoaded()
        {
            string trace = Sample.Write();
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(trace), "game.pdb"), "guid {00000000-0000-0000-0000-000000000001} age 1\n" + Sample.Symbols);
            Memory memory;
            TraceReader reader = Read(trace, out memory);
            Assert.Equal("game.exe: no matching symbols for d:\\build\\game.pdb\r\n", reader.SymbolStatus);
            uint symbol;
            Assert.Equal("", reader.DescribeAddress(0x82000048, AddressCategory.SymbolOnly, out symbol));
        }

        [Fact]
        public void CompressedTraceReadsLikeThePlainOne()
        {
            string plain = Sample.Write();
            string packed = Path.Combine(Path.GetDirectoryName(plain), "packed.trace");
            File.WriteAllBytes(packed, TraceWriter.Compress(File.ReadAllBytes(plain)));
            Memory m1, m2;
            string expected = ReportBuilder.StandardReportString(Read(plain, out m1), m1);
            TraceReader reader = Read(packed, out m2);
            Assert.Equal(26u, reader.InstructionsRead);
            Assert.Equal(expected, ReportBuilder.StandardReportString(reader, m2));
        }

        [Fact]
        public void CorruptTracesAreRefused()
        {
            string dir = Run.TempDir();
            var modules = new[] { Sample.Game };
            string zeroOpcode = new TraceWriter(3, modules, new uint[0]).Start(0x82000000).Raw(0).Save(Path.Combine(dir, "a"));
            Assert.Equal("Corrupt trace file: illegal opcode 0x00000000", Assert.Throws<BadTraceException>(() => Read(zeroOpcode, out _)).Message);
            string outside = new TraceWriter(3, modules, new uint[0]).Start(0x70000000).Raw(0x38800000).Save(Path.Combine(dir, "b"));
            Assert.Equal("Corrupt trace file: illegal instruction address 0x70000000", Assert.Throws<BadTraceException>(() => Read(outside, out _)).Message);
            string version4 = new TraceWriter(4, modules, new uint[0]).Save(Path.Combine(dir, "c"));
            Assert.Equal("Unsupported version. File is version 4", Assert.Throws<BadTraceException>(() => new TraceReader(version4, false)).Message);
            byte[] longModl = Sample.Trace(3).ToArray();
            TraceWriter.Big(longModl, 12, 0x10000);
            File.WriteAllBytes(Path.Combine(dir, "d"), longModl);
            Assert.False(new TraceReader().OpenTrace(Path.Combine(dir, "d")));
            Assert.True(new TraceReader().OpenTrace(Sample.Write()));
            File.WriteAllBytes(Path.Combine(dir, "e"), new byte[] { (byte)'T', (byte)'R', (byte)'A', (byte)'D', 1 });
            Assert.False(new TraceReader().OpenTrace(Path.Combine(dir, "e")));
            File.Open(Path.Combine(dir, "e"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            var unopened = new TraceReader();
            Assert.False(unopened.OpenTrace(Path.Combine(dir, "missing")));
            unopened.Dispose();
        }
    }
}
