using System.IO;

namespace Tests.TraceDumpEngine
{
    // The small program behind the tests' traces and the example's sample trace: main calls func_a,
    // which loops three times over a load and a store, then func_b, then stores to a no-cache page.
    static class Sample
    {
        public static readonly Module Game = new Module { Load = 0x82000000, Size = 0x10000, Name = "game.exe", PdbPath = @"d:\build\game.pdb" };

        public const string Symbols =
            "public 0 1c main\npublic 40 1c func_a\npublic 80 8 func_b\n" +
            "public 8000 100 g_table\npublic 8104 4 g_counter\n" +
            "function 0 1c main\nfunction 40 1c func_a\nfunction 80 8 func_b\n" +
            "line 0 10 c:\\src\\game.cpp\nline c 12 c:\\src\\game.cpp\n" +
            "line 40 20 c:\\src\\game.cpp\nline 48 21 c:\\src\\game.cpp\nline 80 30 c:\\src\\util.cpp\n";

        public static TraceWriter Trace(uint version)
        {
            var t = new TraceWriter(version, new[] { Game }, new uint[] { 0x90000, 1, 0x200 }).Start(0x82000000)
                .Exec(0x82000000, 0x7C0802A6)                  // mflr r0
                .Exec(0x82000004, 0x4800003D, 0x82000040)      // bl func_a
                .Exec(0x82000040, 0x38800000);                 // li r4, 0
            for (int i = 1; i <= 3; i++)
                t.Exec(0x82000044, 0x80BF0000, 0x82008000)     // lwz r5, 0(r31)
                 .Exec(0x82000048, 0x38840001)                 // addi r4, r4, 1
                 .Exec(0x8200004C, 0x909F0004, 0x82008104)     // stw r4, 4(r31)
                 .Exec(0x82000050, 0x2C040003)                 // cmpwi r4, 3
                 .Exec(0x82000054, 0x4180FFF0, i < 3 ? 0x82000044u : 0x82000058u); // blt
            return t.Exec(0x82000058, 0x4E800020, 0x82000008)  // blr
                .Exec(0x82000008, 0x48000079, 0x82000080)      // bl func_b
                .Exec(0x82000080, 0x807F0000, 0x82008000)      // lwz r3, 0(r31)
                .Exec(0x82000084, 0x4E800020, 0x8200000C)      // blr
                .Exec(0x8200000C, 0x3D609000)                  // lis r11, 0x9000
                .Exec(0x82000010, 0x906B0000, 0x90000000)      // stw r3, 0(r11): no-cache page
                .Exec(0x82000014, 0x7C0803A6)                  // mtlr r0
                .Exec(0x82000018, 0x4E800020, 0x82000100);     // blr
        }

        // Writes the version 3 trace and game.pdb, the symbol file, into a new folder.
        public static string Write()
        {
            string dir = Run.TempDir();
            File.WriteAllText(Path.Combine(dir, "game.pdb"), Game.SymbolFile(Symbols));
            return Trace(3).Save(Path.Combine(dir, "sample.trace"));
        }
    }
}
