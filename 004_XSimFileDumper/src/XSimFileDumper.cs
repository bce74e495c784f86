/*
 * Reads a binary file of recorded gamepad events and prints one line per event, as readable text
 * or as CSV rows. DumpFile checks the header, then calls ReadEvent in a loop. Each event's frame
 * and tick deltas are added to running totals kept across events. Multi-byte fields are
 * byte-swapped before use. ReadActionTimes writes a line prefix without a newline, and ReadGamepad
 * or the disconnect handler ends that line.
 */
using System;
using System.IO;
using System.Resources;
using System.Text;


namespace XSimFileDumper {

    class XSimFileDumper {

        /// <summary>
        /// Running totals summed from every event's deltas. They are never reset, so a second
        /// DumpFile call on the same instance continues from the previous totals.
        /// </summary>
        uint m_curTime = 0;
        uint m_curFrame = 0;
        bool m_bCsvOutput;
        ResourceManager m_resMgr;

        public XSimFileDumper(ResourceManager resMgr) {
            m_resMgr = resMgr;
        }

        /// <summary>
        /// A header mismatch or a read past the end of the file throws out of here. The finally
        /// block closes the reader, and the stream with it, in either case.
        /// </summary>
        public void DumpFile(string inFile, bool bCsvOutput) {
            m_bCsvOutput = bCsvOutput;
            BinaryReader binReader = null;

            try {
                FileStream fs = new FileStream(inFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                binReader = new BinaryReader(fs);
                ReadHeader(binReader);

                if (m_bCsvOutput)
                    Console.WriteLine("Time,Frame,Event,Pressed,LT,RT,JX,JY,CX,CY");

                // The loop body is empty because ReadEvent does all the work. The loop stops only
                // on an end event or when a read throws.
                while(ReadEvent(binReader))
                    ;

            } finally {
                if (binReader != null)
                    binReader.Close();
            }
        }

        /// <summary>
        /// The header is three 32-bit words, and only the first two are compared against fixed
        /// values. A mismatch throws with a localized message.
        /// </summary>
        private void ReadHeader(BinaryReader file) {
            uint headerSig   = FixEndianDword(file.ReadUInt32());
            uint headerVer  = FixEndianDword(file.ReadUInt32());
            uint headerTime = FixEndianDword(file.ReadUInt32());
            if (headerSig != 0x00524358)
                throw new ApplicationException(m_resMgr.GetString("InvalidFile"));
            if (headerVer != 0x00030000)
                throw new ApplicationException(m_resMgr.GetString("InvalidVersion"));
        }


        /// <summary>
        /// Masks for the 16-bit button word. Bit 0x0800 has no mask, so it never appears in the
        /// output.
        /// </summary>
        const ushort DM_XINPUT_GAMEPAD_DPAD_UP          = 0x0001;
        const ushort DM_XINPUT_GAMEPAD_DPAD_DOWN        = 0x0002;
        const ushort DM_XINPUT_GAMEPAD_DPAD_LEFT        = 0x0004;
        const ushort DM_XINPUT_GAMEPAD_DPAD_RIGHT       = 0x0008;
        const ushort DM_XINPUT_GAMEPAD_START            = 0x0010;
        const ushort DM_XINPUT_GAMEPAD_BACK             = 0x0020;
        const ushort DM_XINPUT_GAMEPAD_LEFT_THUMB       = 0x0040;
        const ushort DM_XINPUT_GAMEPAD_RIGHT_THUMB      = 0x0080;
        const ushort DM_XINPUT_GAMEPAD_LEFT_SHOULDER    = 0x0100;
        const ushort DM_XINPUT_GAMEPAD_RIGHT_SHOULDER   = 0x0200;
        const ushort DM_XINPUT_GAMEPAD_SYSTEM_BUTTON_X360 = 0x0400;
        const ushort DM_XINPUT_GAMEPAD_A                = 0x1000;
        const ushort DM_XINPUT_GAMEPAD_B                = 0x2000;
        const ushort DM_XINPUT_GAMEPAD_X                = 0x4000;
        const ushort DM_XINPUT_GAMEPAD_Y                = 0x8000;


        private enum EventType : int {
            TYPE_EOF                            = 0,
            TYPE_WAIT                           = 1,
            TYPE_INPUT_CONNECT_GAMEPAD          = 2,
            TYPE_INPUT_DISCONNECT_ANY_DEVICE    = 3,
            TYPE_INPUT_GAMEPAD_STATE            = 4,
        }


        // Return true to continue reading events, false to stop
        private bool ReadEvent(BinaryReader file) {
            // The type is one raw byte with no swap. A value outside the enum matches no case, so
            // nothing more is read and the next byte is treated as a new event type.
            EventType evtType = (EventType)file.ReadByte();

            switch(evtType) {
                // The end event's deltas are added to the totals but never printed.
                case EventType.TYPE_EOF:
                    ReadEOFEvent(file);
                    return false;

                case EventType.TYPE_WAIT:
                    ReadWaitEvent(file);
                    break;
                case EventType.TYPE_INPUT_CONNECT_GAMEPAD:
                    ReadGamepadConnectEvent(file);
                    break;
                case EventType.TYPE_INPUT_DISCONNECT_ANY_DEVICE:
                    ReadDisconnectAnyDeviceEvent(file);
                    break;
                case EventType.TYPE_INPUT_GAMEPAD_STATE:
                    ReadGamepadStateEvent(file);
                    break;

            }

            return true;
        }

        /// <summary>
        /// Deltas here are 16 bits each, unlike the 32-bit ones in a wait event.
        /// </summary>
        private void ReadEOFEvent(BinaryReader file) {
            ushort deltaFrames  = FixEndianWord(file.ReadUInt16());
            ushort deltaTicks   = FixEndianWord(file.ReadUInt16());
            m_curTime += deltaTicks;
            m_curFrame += deltaFrames;
        }

        /// <summary>
        /// Moves time and frame forward without printing anything.
        /// </summary>
        private void ReadWaitEvent(BinaryReader file) {
            uint deltaFrames    = FixEndianDword(file.ReadUInt32());
            uint deltaTicks     = FixEndianDword(file.ReadUInt32());
            m_curTime += deltaTicks;
            m_curFrame += deltaFrames;
        }

        private void ReadGamepadConnectEvent(BinaryReader file) {
            ReadActionTimes(file, "Connect");
            ReadGamepad(file);
        }

        /// <summary>
        /// A disconnect has no gamepad payload, so the empty WriteLine closes the open line. In CSV
        /// this row has only the Time, Frame and Event fields.
        /// </summary>
        private void ReadDisconnectAnyDeviceEvent(BinaryReader file) {
            bool bConnected = ReadActionTimes(file, "Disconnect");
            if (bConnected)
                Console.WriteLine("");
        }

        private void ReadGamepadStateEvent(BinaryReader file) {
            ReadActionTimes(file, "StateChange");
            ReadGamepad(file);
        }

        /// <summary>
        /// Reads two 16-bit deltas and a player index byte. The deltas are applied before printing,
        /// so the printed T and F already include this event's own delta.
        /// </summary>
        private bool ReadActionTimes(BinaryReader file, String action) {
            ushort deltaFrames  = FixEndianWord(file.ReadUInt16());
            ushort deltaTicks   = FixEndianWord(file.ReadUInt16());
            byte playerIndex = file.ReadByte();
            m_curTime += deltaTicks;
            m_curFrame += deltaFrames;
            if (!m_bCsvOutput)
                Console.Write("T={0} F={1} Action={2}", 
                    m_curTime, m_curFrame, action);
            else
                Console.Write("{0},{1},{2}", 
                    m_curTime, m_curFrame, action);
            return true;
        }

        /// <summary>
        /// Reads a button word, two trigger bytes and four stick axes. The axes are swapped as
        /// unsigned words and then reinterpreted as signed values, so 0xFFFF becomes -1.
        /// </summary>
        private void ReadGamepad(BinaryReader file) {
            ushort buts = FixEndianWord(file.ReadUInt16());
            byte ltVal = file.ReadByte();
            byte rtVal = file.ReadByte();
            short jsX = (short)FixEndianWord(file.ReadUInt16());
            short jsY = (short)FixEndianWord(file.ReadUInt16());
            short csX = (short)FixEndianWord(file.ReadUInt16());
            short csY = (short)FixEndianWord(file.ReadUInt16());
            if (m_bCsvOutput) {
                // The leading comma joins this onto the prefix from ReadActionTimes. The button
                // list is quoted because it contains commas.
                Console.WriteLine(",\"{0}\",{1},{2},{3},{4},{5},{6}", 
                    FormatPressedButtons(buts), ltVal, rtVal, jsX, jsY, csX, csY);
            } else {
                // The 000 format pads triggers to three digits, so 7 prints as 007.
                Console.WriteLine(" Pressed={0} LT={1:000} RT={2:000} J=({3},{4}) C=({5},{6})", 
                    FormatPressedButtons(buts), ltVal, rtVal, jsX, jsY, csX, csY);
            }
        }

        /// <summary>
        /// Codes are appended in fixed bit order. For 0x1011 the builder gets DU, S and A, and
        /// trimming the last comma gives DU,S,A. With no known bit set, the result is None.
        /// </summary>
        private string FormatPressedButtons(ushort buts) {
            StringBuilder bldr = new StringBuilder();
            if ((buts & DM_XINPUT_GAMEPAD_DPAD_UP) != 0) 
                bldr.Append("DU,");
            if ((buts & DM_XINPUT_GAMEPAD_DPAD_DOWN) != 0)
                bldr.Append("DD,");
            if ((buts & DM_XINPUT_GAMEPAD_DPAD_LEFT) != 0)
                bldr.Append("DL,");
            if ((buts & DM_XINPUT_GAMEPAD_DPAD_RIGHT) != 0)
                bldr.Append("DR,");
            if ((buts & DM_XINPUT_GAMEPAD_START) != 0)
                bldr.Append("S,");
            if ((buts & DM_XINPUT_GAMEPAD_BACK) != 0)
                bldr.Append("Z,");
            if ((buts & DM_XINPUT_GAMEPAD_LEFT_THUMB) != 0)
                bldr.Append("J,");
            if ((buts & DM_XINPUT_GAMEPAD_RIGHT_THUMB) != 0)
                bldr.Append("C,");
            if ((buts & DM_XINPUT_GAMEPAD_LEFT_SHOULDER) != 0)
                bldr.Append("LS,");
            if ((buts & DM_XINPUT_GAMEPAD_RIGHT_SHOULDER) != 0)
                bldr.Append("RS,");
            if ((buts & DM_XINPUT_GAMEPAD_SYSTEM_BUTTON_X360) != 0)
                bldr.Append("H,");
            if ((buts & DM_XINPUT_GAMEPAD_A) != 0)
                bldr.Append("A,");
            if ((buts & DM_XINPUT_GAMEPAD_B) != 0)
                bldr.Append("B,");
            if ((buts & DM_XINPUT_GAMEPAD_X) != 0)
                bldr.Append("X,");
            if ((buts & DM_XINPUT_GAMEPAD_Y) != 0)
                bldr.Append("Y,");
            if (bldr.Length == 0)
                return "None";
            else
                return bldr.ToString().TrimEnd(new char[]{','});
        }

        /// <summary>
        /// Reverses the four bytes, so 0x11223344 becomes 0x44332211. BinaryReader reads
        /// little-endian, so this yields the file's big-endian values.
        /// </summary>
        private UInt32 FixEndianDword(UInt32 val) {
            return ((val & 0xff) << 24) | ((val >> 8 & 0xff) << 16) | 
                ((val >> 16 & 0xff) << 8) | ((val >> 24 & 0xff));
        }

        /// <summary>
        /// Swaps the two bytes, so 0x1234 becomes 0x3412.
        /// </summary>
        private UInt16 FixEndianWord(UInt16 val) {
            return (UInt16)(((val & 0xff) << 8) | (val >> 8 & 0xff));
        }
    }
}
