using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Tests.TraceDumpEngine
{
    // Writes instruction traces in the reader's format: big-endian words, "TRAC", the version, a MODL
    // block (version 3), an MMAP block (version 2 and up), the start address, then for each executed
    // instruction its opcode (only the first time its address runs, from version 1 on) and the words
    // it records: the next address for branches, the data address for loads and stores.
    class TraceWriter
    {
        readonly MemoryStream _out = new MemoryStream();
        readonly HashSet<uint> _seen = new HashSet<uint>();
        readonly uint _version;

        public TraceWriter(uint version, Module[] modules, uint[] mmap)
        {
            _version = version;
            Word(0x54524143); Word(version);
            if (version == 3)
            {
                Word(0x4D4F444C); Word(4096);
                byte[] block = new byte[4096 * 4];
                Big(block, 4, (uint)modules.Length);
                for (int i = 0; i < modules.Length; i++)
                    modules[i].WriteTo(block, (2 + 84 * i) * 4);
                _out.Write(block, 0, block.Length);
            }
            if (version >= 2)
            {
                Word(0x4D4D4150); Word((uint)mmap.Length);
                foreach (uint w in mmap) Word(w);
            }
        }

        public TraceWriter Start(uint address) { Word(address); return this; }

        public TraceWriter Exec(uint address, uint opcode, params uint[] recorded)
        {
            if (_version == 0 || _seen.Add(address)) Word(opcode);
            foreach (uint w in recorded) Word(w);
            return this;
        }

        public TraceWriter Raw(uint word) { Word(word); return this; }

        public byte[] ToArray() { return _out.ToArray(); }

        public string Save(string path) { File.WriteAllBytes(path, ToArray()); return path; }

        void Word(uint w) { byte[] b = new byte[4]; Big(b, 0, w); _out.Write(b, 0, 4); }

        public static void Big(byte[] b, int at, uint w)
        {
            b[at] = (byte)(w >> 24); b[at + 1] = (byte)(w >> 16); b[at + 2] = (byte)(w >> 8); b[at + 3] = (byte)w;
        }

        // The TRAD form: "TRAD", compressed and decompressed sizes (little-endian), then a zlib stream.
        public static byte[] Compress(byte[] plain)
        {
            var deflated = new MemoryStream();
            using (var d = new DeflateStream(deflated, CompressionLevel.Optimal, true)) d.Write(plain, 0, plain.Length);
            uint a = 1, b = 0;
            foreach (byte x in plain) { a = (a + x) % 65521; b = (b + a) % 65521; }
            var zlib = new List<byte> { 0x78, 0x9C };
            zlib.AddRange(deflated.ToArray());
            byte[] adler = new byte[4]; Big(adler, 0, (b << 16) | a); zlib.AddRange(adler);
            var trad = new List<byte>(Encoding.ASCII.GetBytes("TRAD"));
            trad.AddRange(BitConverter.GetBytes(zlib.Count));
            trad.AddRange(BitConverter.GetBytes(plain.Length));
            trad.AddRange(zlib);
            return trad.ToArray();
        }
    }

    // One module of the MODL block, laid out as ModuleInfo reads it.
    class Module
    {
        public uint Load, Size, Age = 1;
        public string Name, PdbPath;
        public Guid Guid = new Guid("6b2e8a10-3c4d-4e5f-8a9b-0c1d2e3f4a5b");

        public void WriteTo(byte[] block, int at)
        {
            TraceWriter.Big(block, at, Load);
            TraceWriter.Big(block, at + 4, Size);
            Encoding.ASCII.GetBytes(Name).CopyTo(block, at + 12);
            BitConverter.GetBytes(Age).CopyTo(block, at + 56);
            Guid.ToByteArray().CopyTo(block, at + 60);
            Encoding.ASCII.GetBytes(PdbPath).CopyTo(block, at + 76);
        }

        public string SymbolFile(string body)
        {
            return "guid {" + Guid.ToString().ToUpperInvariant() + "} age " + Age + "\n" + body;
        }
    }
}
