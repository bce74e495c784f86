/*
 * Decodes one module record from a trace's array of 32-bit words into read-only fields: load
 * address, size, timestamp, name, PDB age, GUID and symbol path. The constructor reads fixed word
 * offsets counted from a caller-given start. GetString unpacks zero-terminated text packed four
 * bytes per word, low byte first. PdbInfo later builds a braced GUID string plus the age from the
 * raw GUID words kept in GuidArray.
 */
using System;

namespace TraceDumpEngine
{
    public class ModuleInfo
    {
        #region Properties

        public uint LoadAddress
        {
            get { return _LoadAddress; }
        }

        public uint Size
        {
            get { return _Size; }
        }

        public uint TimeStamp
        {
            get { return _TimeStamp; }
        }

        public string ModuleName
        {
            get { return _ModuleName; }
        }

        public uint PdbAge
        {
            get { return _PdbAge; }
        }

        public Guid Guid
        {
            get { return _Guid; }
        }

        public uint[] GuidArray
        {
            get { return _GuidArray; }
        }

        public string PdbInfo
        {
            get
            {
                // Word 0 prints as 8 hex digits. Word 1 splits into its low 16 bits and then its
                // high 16 bits, so 0x12345678 gives -5678-1234.
                string pdbInfo = "{" + string.Format("{0:X8}", _GuidArray[0]);
                pdbInfo += string.Format("-{0:X4}", _GuidArray[1] & 0xFFFF);
                pdbInfo += string.Format("-{0:X4}", (_GuidArray[1] >> 16) & 0xFFFF);

                uint guidWord = _GuidArray[2];

                // Words 2 and 3 go through TraceReader.ByteReverse before formatting; words 0 and
                // 1 do not.
                TraceReader.ByteReverse(ref guidWord);

                pdbInfo += string.Format("-{0:X4}", (guidWord >> 16) & 0xFFFF);
                pdbInfo += string.Format("-{0:X4}", guidWord & 0xFFFF);

                guidWord = _GuidArray[3];

                TraceReader.ByteReverse(ref guidWord);

                pdbInfo += string.Format("{0:X8}", guidWord);
                // The age follows the closing brace in decimal, as in "{...}, 3".
                pdbInfo = pdbInfo + "}" + string.Format(", {0:d}", _PdbAge);

                return pdbInfo;
            }
        }

        public string SymbolPath
        {
            get { return _SymbolPath; }
        }
        #endregion

        #region Variables


        private uint _LoadAddress;
        private uint _Size;
        private uint _TimeStamp;
        private string _ModuleName;
        private uint _PdbAge;
        private Guid _Guid;
        private uint[] _GuidArray;
        private string _SymbolPath;

        #endregion

        /// <summary>
        /// Stops at the first zero byte, so a shorter string ends early. If no zero byte appears,
        /// all count words are used, giving count*4 characters. Each byte becomes one char
        /// directly.
        /// </summary>
        static string GetString(uint[] moduleInformation, int offset, int count)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            for (int i = offset; i < offset + count; i++)
            {
                uint u = moduleInformation[i];

                for (int j = 0; j < 4; j++)
                {
                    byte b = (byte)((u >> (8 * j)) & 0xFF);

                    if (b == 0)
                        return sb.ToString();

                    sb.Append((char)b);
                }
            }

            return sb.ToString();
        }

        #region Construction

        internal ModuleInfo(uint[] moduleInformation, int offset)
        {
            //0
            _LoadAddress = moduleInformation[offset + 0];
            // Only the load address and size are byte-reversed. The timestamp, PDB age and GUID
            // words are kept as read.
            TraceReader.ByteReverse(ref _LoadAddress);

            //4
			_Size = moduleInformation[offset + 1];
            TraceReader.ByteReverse(ref _Size);

            //8
            _TimeStamp = moduleInformation[offset + 2];

            //12
            _ModuleName = GetString(moduleInformation, offset + 3, 11);

            //56
            _PdbAge = moduleInformation[offset + 14];

            //Get the Guid as an array.
            _GuidArray = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                _GuidArray[i] = moduleInformation[offset + 15 + i];
			}

            //Turn the guid array into an actual guid
            byte[] guid = new byte[16];

            // Each GUID word is split low byte first into four consecutive bytes, so guid[0] is
            // the low byte of word 0.
            for (int i = 0; i < 4; i++)
            {
                //endianess is preserved for guids
                guid[i] = (byte)(_GuidArray[0] >> (i * 8));
                guid[4 + i] = (byte)(_GuidArray[1] >> (i * 8));
                guid[8 + i] = (byte)(_GuidArray[2] >> (i * 8));
                guid[12 + i] = (byte)(_GuidArray[3] >> (i * 8));
            }

            // Guid(byte[]) reads bytes 0-3 as a little-endian Data1 and bytes 4-7 as two
            // little-endian shorts. Data1 therefore equals word 0, and Data2 and Data3 are word
            // 1's low and high halves, matching PdbInfo's first three groups.
            _Guid = new Guid(guid);

            //76
            _SymbolPath = GetString(moduleInformation, offset + 19, 65);
        }
        #endregion
    }
}
