using System;
using System.Diagnostics;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Runs a built program of this repository the way its users do: under Mono, from the test output folder.
    static class Run
    {
        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static string Program(string exe, string workDir, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = workDir ?? Dir
            };
            using (var p = Process.Start(info))
            {
                string err = null;
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) err += e.Data + "\n"; };
                p.BeginErrorReadLine();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                LastError = err ?? "";
                return output.Replace("\r\n", "\n");
            }
        }

        public static string LastError;

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tools-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
