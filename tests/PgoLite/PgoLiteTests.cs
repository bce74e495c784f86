using System.IO;
using Tests.TraceDumpEngine;
using Xunit;

namespace Tests.PgoLite
{
    public class PgoLiteTests
    {
        static readonly Module Game = new Module { Load = 0x82000000, Size = 0x10000, Name = "game.exe", PdbPath = @"d:\build\game.pdb" };
        static readonly Module Other = new Module { Load = 0x83000000, Size = 0x10000, Name = "other.dll", PdbPath = @"d:\build\other.pdb" };

        const string Symbols =
            "public 0 20 main\npublic 100 4 f1\npublic 300 c f3\npublic 400 10 f4\n" +
            "public 8000 100 g_big\npublic 8104 4 g_small\npublic 8200 10 g_mid\n";

        static uint Bl(uint from, uint to) { return 0x48000001 | ((to - from) & 0x03FFFFFC); }

        // main calls f3 three times (f3 calls f1 twice each time), then f4, which reads and writes data.
        static string WriteTrace(string dir, string name, params Module[] modules)
        {
            File.WriteAllText(Path.Combine(dir, "game.pdb"), Game.SymbolFile(Symbols));
            var t = new TraceWriter(3, modules, new uint[0]).Start(0x82000000);
            for (uint i = 0; i < 3; i++)
            {
                t.Exec(0x82000000 + 4 * i, Bl(0x82000000 + 4 * i, 0x82000300), 0x82000300);
                for (uint j = 0; j < 2; j++)
                    t.Exec(0x82000300 + 4 * j, Bl(0x82000300 + 4 * j, 0x82000100), 0x82000100)
                     .Exec(0x82000100, 0x4E800020, 0x82000304 + 4 * j);
                t.Exec(0x82000308, 0x4E800020, 0x82000004 + 4 * i);
            }
            return t.Exec(0x8200000C, Bl(0x8200000C, 0x82000400), 0x82000400)
                .Exec(0x82000400, 0x80BF0000, 0x82008000)
                .Exec(0x82000404, 0x80BF0200, 0x82008200)
                .Exec(0x82000408, 0x909F0104, 0x82008104)
                .Exec(0x8200040C, 0x4E800020, 0x82000010)
                .Exec(0x82000010, 0x4E800020, 0x82000100)
                .Save(Path.Combine(dir, name));
        }

        const string Expected = "f1\nf3\nmain\nf4\n\n\n\n; Data symbols:\ng_small\ng_mid\ng_big\n";

        [Fact]
        public void PrintsTheLinkOrderAndDataSymbolsBySize()
        {
            string dir = Run.TempDir();
            string trace = WriteTrace(dir, "one.trace", Game);
            Assert.Equal(Expected, Run.Program("PgoLite.exe", null, trace, WriteTrace(dir, "two.trace", Game)));
            string output = Path.Combine(dir, "order.txt");
            Assert.Equal("", Run.Program("PgoLite.exe", null, "/out=" + output, trace));
            Assert.Equal(Expected, File.ReadAllText(output));
            Assert.Contains("Writing results to " + output, Run.LastError);
        }

        [Fact]
        public void PicksTheModuleByName()
        {
            string dir = Run.TempDir();
            string trace = WriteTrace(dir, "t.trace", Game, Other);
            Assert.Equal(Expected, Run.Program("PgoLite.exe", null, "/MODULE=GAME", trace));
            Assert.Equal("", Run.Program("PgoLite.exe", null, trace));
            Assert.Contains("Couldn't load symbols from d:\\build\\other.pdb or other.pdb.", Run.LastError);
            Assert.Equal("", Run.Program("PgoLite.exe", null, "/module=nothere", trace));
            Assert.Contains("Failed to find module name nothere in any of the loaded modules for trace " + trace, Run.LastError);
        }

        [Fact]
        public void FindsThePdbAtItsRecordedPathFirst()
        {
            string dir = Run.TempDir(), pdbDir = Run.TempDir();
            var recorded = new Module { Load = Game.Load, Size = Game.Size, Name = Game.Name, PdbPath = Path.Combine(pdbDir, "game.pdb") };
            string trace = WriteTrace(dir, "t.trace", recorded);
            File.Move(Path.Combine(dir, "game.pdb"), recorded.PdbPath);
            Assert.Equal(Expected, Run.Program("PgoLite.exe", null, trace));
            File.WriteAllText(recorded.PdbPath, "guid {00000000-0000-0000-0000-000000000001} age 1\n" + Symbols);
            Assert.Equal("", Run.Program("PgoLite.exe", null, trace));
            Assert.Contains("Couldn't load symbols from " + recorded.PdbPath, Run.LastError);
        }

        [Fact]
        public void PrintsUsageWithoutTraces()
        {
            Assert.Equal("", Run.Program("PgoLite.exe", null, "/out=x"));
            Assert.StartsWith("PgoLite [/module=moduleName] inputtrace1 inputtrace2 ... inputtracen [/out=linkorderoutput]\n", Run.LastError);
        }
    }
}
