/*
 * Builds small big-endian recordings on disk, runs XSimFileDumper.exe on them and compares its
 * whole output line by line, as text and as CSV. Write lays down the three-dword header and hands
 * the open writer to a callback for the events. Action and Gamepad emit one event's fields through
 * Word and Dword, which put the high byte first.
 */
using System.IO;
using Xunit;

namespace Tests.XSimFileDumper
{
    public class XSimFileDumperTests
    {
        // A recording is big-endian: signature, version, time, then events of one type byte each.
        static string Write(uint signature, uint version, System.Action<BinaryWriter> events)
        {
            string path = Path.Combine(Run.TempDir(), "input.xsim");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The third header dword, 1234, shows up in neither expected output.
                Dword(w, signature); Dword(w, version); Dword(w, 1234);
                if (events != null) events(w);
            }
            return path;
        }

        /// <summary>
        /// High word first, then each word's high byte, so 0x00030000 goes out as bytes 00 03 00
        /// 00.
        /// </summary>
        static void Dword(BinaryWriter w, uint v) { Word(w, (ushort)(v >> 16)); Word(w, (ushort)v); }
        static void Word(BinaryWriter w, ushort v) { w.Write((byte)(v >> 8)); w.Write((byte)v); }

        static void Action(BinaryWriter w, byte type, ushort frames, ushort ticks)
        {
            // The layout is the type byte, frame count, tick count and a trailing zero byte. The
            // expected output shows frames and ticks adding up across events.
            w.Write(type); Word(w, frames); Word(w, ticks); w.Write((byte)0);
        }

        static void Gamepad(BinaryWriter w, ushort buttons, byte lt, byte rt, short jx, short jy, short cx, short cy)
        {
            Word(w, buttons); w.Write(lt); w.Write(rt);
            // Signed axes are written as their two's-complement words, so -32768 becomes 0x8000
            // and must read back as -32768.
            Word(w, (ushort)jx); Word(w, (ushort)jy); Word(w, (ushort)cx); Word(w, (ushort)cy);
        }

        static string Session()
        {
            return Write(0x00524358, 0x00030000, w =>
            {
                Action(w, 2, 1, 10); Gamepad(w, 0, 0, 0, 0, 0, 0, 0);
                // Type 4 is a state change. Buttons 0x1011 sets bits 0, 4 and 12, which the
                // expected output names DU,S,A.
                Action(w, 4, 2, 20); Gamepad(w, 0x1011, 5, 255, -32768, 32767, 100, -100);
                // A type 1 event holds two dwords and prints no line, yet it moves the next event
                // to F=3+3+1=7 and T=30+300+5=335.
                w.Write((byte)1); Dword(w, 3); Dword(w, 300);
                Action(w, 4, 1, 5); Gamepad(w, 0xF3EE, 0, 7, 1, 2, 3, 4);
                Action(w, 3, 1, 1);
                // This trailing type 0 event gets no line in either expected output.
                w.Write((byte)0); Word(w, 9); Word(w, 90);
            });
        }

        [Fact]
        public void DumpsEveryEventAsText()
        {
            // The output ends with a newline, so splitting leaves a final empty string.
            string[] lines = Run.Program("XSimFileDumper.exe", null, Session()).Split('\n');
            Assert.Equal(new[] {
                "T=10 F=1 Action=Connect Pressed=None LT=000 RT=000 J=(0,0) C=(0,0)",
                "T=30 F=3 Action=StateChange Pressed=DU,S,A LT=005 RT=255 J=(-32768,32767) C=(100,-100)",
                "T=335 F=7 Action=StateChange Pressed=DD,DL,DR,Z,J,C,LS,RS,A,B,X,Y LT=000 RT=007 J=(1,2) C=(3,4)",
                "T=336 F=8 Action=Disconnect",
                "" }, lines);
        }

        [Fact]
        public void DumpsEveryEventAsCsv()
        {
            // In CSV the button list is quoted because it contains commas, LT and RT lose their
            // zero padding, and Disconnect has only three fields.
            string[] lines = Run.Program("XSimFileDumper.exe", null, Session(), "-CSV").Split('\n');
            Assert.Equal(new[] {
                "Time,Frame,Event,Pressed,LT,RT,JX,JY,CX,CY",
                "10,1,Connect,\"None\",0,0,0,0,0,0",
                "30,3,StateChange,\"DU,S,A\",5,255,-32768,32767,100,-100",
                "335,7,StateChange,\"DD,DL,DR,Z,J,C,LS,RS,A,B,X,Y\",0,7,1,2,3,4",
                "336,8,Disconnect",
                "" }, lines);
        }

        [Fact]
        public void PrintsUsageWithoutArguments()
        {
            Assert.Equal("Usage:  XSimFileDumper <filename> [-csv]\n" +
                "filename - the recorded controller input file to dump\n" +
                "-csv     - write the events as comma-separated values\n", Run.Program("XSimFileDumper.exe", null));
        }

        [Fact]
        public void RejectsWrongSignatureAndVersion()
        {
            Assert.Equal("Error: The file is not a recorded controller input file.\n",
                Run.Program("XSimFileDumper.exe", null, Write(0x00524359, 0x00030000, null)));
            Assert.Equal("Error: The recorded controller input file has an unsupported version.\n",
                Run.Program("XSimFileDumper.exe", null, Write(0x00524358, 0x00020000, null)));
        }
    }
}
