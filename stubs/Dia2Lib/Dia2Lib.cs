/*
 * Stand-in for Dia2Lib, the COM interop of the DIA SDK that PgoLite uses to read a module's PDB.
 * DIA needs Windows COM and can't run here, so this library keeps only the members PgoLite calls
 * and reads the plain-text symbol file that stands in for a PDB (stubs/SYMBOLS.md).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Dia2Lib
{
    public enum SymTagEnum
    {
        SymTagFunction = 5,
        SymTagPublicSymbol = 10,
    }

    public interface IDiaSymbol
    {
        string name { get; }
        ulong length { get; }
    }

    public interface IDiaSession
    {
        ulong loadAddress { get; set; }
        void findSymbolByVA(ulong va, SymTagEnum symTag, out IDiaSymbol ppSymbol);
    }

    public interface IDiaDataSource
    {
        void loadAndValidateDataFromPdb(string pdbPath, ref Guid pcsig70, uint sig, uint age);
        void openSession(out IDiaSession ppSession);
    }

    class Symbol : IDiaSymbol
    {
        public SymTagEnum Tag;
        public ulong Rva;
        public string name { get; set; }
        public ulong length { get; set; }
    }

    public class DiaSource : IDiaDataSource
    {
        List<Symbol> _symbols;

        // Loads the symbol file, which must exist and carry the asked guid and age.
        public void loadAndValidateDataFromPdb(string pdbPath, ref Guid pcsig70, uint sig, uint age)
        {
            if (!File.Exists(pdbPath))
                throw new COMException("PDB not found: " + pdbPath);
            var symbols = new List<Symbol>();
            bool matched = false;
            foreach (string raw in File.ReadAllLines(pdbPath))
            {
                int hash = raw.IndexOf('#');
                string[] f = (hash >= 0 ? raw.Substring(0, hash) : raw).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Guid guid;
                if (f.Length >= 4 && f[0] == "guid" && f[2] == "age" && Guid.TryParse(f[1], out guid))
                    matched = guid == pcsig70 && f[3] == age.ToString(CultureInfo.InvariantCulture);
                else if (f.Length >= 4 && (f[0] == "public" || f[0] == "function"))
                    symbols.Add(new Symbol
                    {
                        Tag = f[0] == "public" ? SymTagEnum.SymTagPublicSymbol : SymTagEnum.SymTagFunction,
                        Rva = ulong.Parse(f[1], NumberStyles.HexNumber),
                        length = ulong.Parse(f[2], NumberStyles.HexNumber),
                        name = f[3]
                    });
            }
            if (!matched)
                throw new COMException("PDB does not match: " + pdbPath);
            _symbols = symbols;
        }

        public void openSession(out IDiaSession ppSession)
        {
            ppSession = new Session(_symbols);
        }

        class Session : IDiaSession
        {
            readonly List<Symbol> _symbols;

            public Session(List<Symbol> symbols) { _symbols = symbols; }

            public ulong loadAddress { get; set; }

            public void findSymbolByVA(ulong va, SymTagEnum symTag, out IDiaSymbol ppSymbol)
            {
                ppSymbol = null;
                ulong rva = va - loadAddress;
                foreach (Symbol s in _symbols)
                    if (s.Tag == symTag && rva >= s.Rva && rva - s.Rva < s.length)
                        ppSymbol = s;
            }
        }
    }
}
