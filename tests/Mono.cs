using System.Diagnostics;

namespace Tests
{
    static class Mono
    {
        /// <summary>Runs an exe under Mono as a user would; returns its exit code and output.</summary>
        public static int Run(string exe, string arguments, out string output)
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(startInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
