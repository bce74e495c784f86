/*
 * Console entry point: it checks the arguments, picks text or CSV output and passes the file to
 * the dumper. Any exception from the dump is printed with a localized prefix rather than escaping.
 */
using System;
using System.Resources;
using System.Text;


namespace XSimFileDumper {
    internal class AppMain {

        [STAThread]
        static void Main(string[] args) {

            ResourceManager rm = new ResourceManager("XSimFileDumper.Resource", typeof(AppMain).Assembly);

            if (args.Length < 1 || args.Length > 2) {
                Console.WriteLine(rm.GetString("Usage1") + "  XSimFileDumper <filename> [-csv]");
                Console.WriteLine("filename - " + rm.GetString("Usage2"));
                Console.WriteLine("-csv     - " + rm.GetString("Usage3"));
                return;
            }

            bool bCsv = false;
            // A second argument other than -csv, in any letter case, is ignored and plain text
            // output is used.
            if (args.Length == 2 && args[1].ToLower() == "-csv")
                bCsv = true;

            XSimFileDumper simDumper = new XSimFileDumper(rm);
            try {
                simDumper.DumpFile(args[0], bCsv);
            } catch (Exception e) {
                Console.WriteLine("{0} {1}", rm.GetString("Error"), e.Message);
            }
        }
    }
}
