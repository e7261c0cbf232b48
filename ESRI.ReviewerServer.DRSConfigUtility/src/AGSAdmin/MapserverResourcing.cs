using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using ESRI.ArcGIS;
using System.Threading;

namespace ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin
{
    /// <summary>
    /// Manages MXD resourcing.
    /// </summary>
    public class MapserverResourcing 
    {
        /// <summary>
        /// The name of the directory that contains the resourcing python scripts.
        /// </summary>
        private const string directoryNamePythonScript = "PyScripts";

        /// <summary>
        /// The base name of the arcpy / python executable.
        /// </summary>
        private const string PythonExecutableFilename = "python.exe";

        /// <summary>
        /// The x64 ArcGIS Python environment directory.
        /// </summary>
        private static string PythonArcGISx64Directory = "ArcGISx64";

        /// <summary>
        /// The x32 ArcGIS Python environment directory.
        /// </summary>
        private static string PythonArcGISx32Directory = "ArcGIS";

        /// <summary>
        /// The name of the empty placeholder MXD.
        /// </summary>
        private const string fileNameEmptyMxd = "empty.mxd";
        
        /// <summary>
        /// Temporary directory path used
        /// </summary>
        private readonly string _tempPath;
        private string VersionedPythonArcGISx64Directory = "";

        /// <summary>
        /// The timeout for the resourcing process.
        /// </summary>
        private const int TIMEOUT = 120;

        /// <summary>
        /// Constructor.
        /// </summary>
        public MapserverResourcing()
        {
            string directoryPrefix = Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name);
            _tempPath = Path.Combine(directoryPrefix, DateTime.Now.Ticks.ToString());
            // On a name clash, wait 0 to 99 ms and retry with the current millisecond (0 to 999)
            // until an unused name is found.
            while (Directory.Exists(_tempPath))
            {
                Thread.Sleep(new Random().Next(0, 100));
                _tempPath = Path.Combine(directoryPrefix, DateTime.Now.Millisecond.ToString());
            }

            Directory.CreateDirectory(_tempPath);

            // the empty temporary placeholder mxd
            string targetMxd = Path.Combine(_tempPath, fileNameEmptyMxd);

            Assembly assembly = Assembly.GetAssembly(GetType());
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                // Manifest resource names carry a namespace prefix, so the file is matched by
                // suffix. Only the first match is copied, and nothing is written if no resource
                // matches.
                if (resourceName.EndsWith(fileNameEmptyMxd))
                {
                    using (Stream input = assembly.GetManifestResourceStream(resourceName))
                    using (Stream output = File.Create(targetMxd)) CopyStream(input, output);
                    break;
                }
            }
        }

        /// <summary>
        /// Executes the MXD resourcing.
        /// </summary>
        /// <param name="msdLocation">The source MSD path for the MXD.</param>
        /// <param name="newWorkspaceLocation">The full path to the data connection in the target environment</param>
        /// <param name="messages">A messages object to receive messages.</param>
        /// <param name="pythonExecutable">The path to the python executable to use for resourcing. If empty or null, the executable will be searched by walking the registry.</param>
        /// <returns>True of the process was successful</returns>
        public bool Resource(
            string msdLocation, string newWorkspaceLocation,
            out string messages, string pythonExecutable = null
            )
        {
            if (!File.Exists(msdLocation))
                throw new ArgumentException(Properties.Resources.Error_MSDNotAccessibleAt + msdLocation);

            // The MXD must sit beside the MSD with the same base name, e.g. a.msd needs a.mxd.
            string mxdLocation = Path.ChangeExtension(msdLocation, "mxd");
            if (!File.Exists(mxdLocation))
                throw new ArgumentException(Properties.Resources.Error_MXDNotAccessibleAt + mxdLocation);

            // A path with no directory part, such as a bare name, skips the existence check.
            if (!File.Exists(newWorkspaceLocation) &&
                !Directory.Exists(newWorkspaceLocation) &&
                !string.IsNullOrEmpty(Path.GetDirectoryName(newWorkspaceLocation)))
                throw new ArgumentException(Properties.Resources.Error_NewWorkspaceNotAccessibleAt + newWorkspaceLocation);

            bool succeeded = RunPythonResourcingScript(mxdLocation, newWorkspaceLocation, PythonArcGISx64Directory, out messages, pythonExecutable);
            // The 32-bit interpreter is tried only when the 64-bit attempt failed and left no
            // messages. A failure that produced output or an exception message is returned as is.
            // An existing executable supplied by the caller is used by both attempts.
            if (messages == "" && succeeded == false)
            {
                succeeded = RunPythonResourcingScript(mxdLocation, newWorkspaceLocation, PythonArcGISx32Directory, out messages, pythonExecutable);
            }
            return succeeded;
        }

        /// <summary>
        /// Executes the MXD resourcing.
        /// </summary>
        /// <param name="mxdLocation">The source MXD path.</param>
        /// <param name="newReviewerWorkspace">The full path to the Workspace in the target environment</param>
        /// <param name="messages">A messages object to receive messages.</param>
        /// <param name="pythonExecutable">The path to the python executable to use for resourcing. If empty or null, the executable will be searched by walking the registry.</param>
        /// <returns>True if the process executed successfully, false otherwise.</returns>
        private bool RunPythonResourcingScript(
            string mxdLocation, string newReviewerWorkspace,
            string pythonDirectoryVersion,
            out string messages,
            string pythonExecutable = null
        )
        {
            if (string.IsNullOrEmpty(pythonExecutable) || !File.Exists(pythonExecutable))
                pythonExecutable = FindPythonExecutable(pythonDirectoryVersion);

            // The scripts folder sits beside the executable's folder, e.g. C:\App\bin\tool.exe
            // gives C:\App\PyScripts.
            string pythonScriptDir = Path.Combine(Directory.GetParent(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath)).ToString(), directoryNamePythonScript);
            string pythonScript    = Path.Combine(pythonScriptDir, "resourceMxd.py");

            if (pythonExecutable != string.Empty)
            {
                // Every argument is quoted so paths with spaces stay whole, and the script
                // directory is passed last.
                string arguments = string.Format(
                    "\"{0}\" \"{1}\" \"{2}\" \"{3}\"",
                    pythonScript, mxdLocation, newReviewerWorkspace, pythonScriptDir);
                string commandLine = string.Format("\"{0}\" {1}", pythonExecutable, arguments);

                try
                {
                    // The executable and its arguments are given apart: only Windows splits a
                    // whole command line given as the file name.
                    ProcessStartInfo startInfo = new ProcessStartInfo(pythonExecutable, arguments);
                    // The Python process runs inside the per-instance temp folder that holds the
                    // empty placeholder MXD.
                    startInfo.WorkingDirectory = _tempPath;
                    // Standard output becomes the returned messages, and redirection requires
                    // UseShellExecute to be false.
                    startInfo.RedirectStandardOutput = true;
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;

                    using (Process process = new Process())
                    {
                        process.StartInfo = startInfo;

                        System.Console.WriteLine("Executing command: " + commandLine);

                        Thread pyThread = new Thread(RunCmdLineInThread);
                        pyThread.Start(process);
                        // HasExited cannot be polled before the other thread has called Start, so
                        // the loop begins only after this wait.
                        Thread.Sleep(1000); // wait for process to start before entering the loop
                        // Standard output is read while the script runs, so a script that writes
                        // more than the pipe holds is not blocked until it is killed.
                        var output = process.StandardOutput.ReadToEndAsync();

                        // kill the process after timeout but rethrow timeout exception
                        for (int i = 1; !process.HasExited && i < TIMEOUT; ++i)
                            Thread.Sleep(1000);
                        // With the one-second start wait and up to 119 one-second polls, the
                        // script gets about 120 seconds before it is killed.
                        if (!process.HasExited)
                        {
                            process.Kill();
                            pyThread.Abort();
                            throw new TimeoutException(Properties.Resources.Error_ResourcingProcessTimedOut);
                        }

                        messages = output.Result;
                        System.Console.WriteLine(messages);
                        // Success is judged only by a zero exit code.
                        return process.ExitCode == 0;
                    }
                }
                catch (TimeoutException) {
                    // A timeout is rethrown to the caller instead of being turned into a false
                    // result.
                    throw;
                }
                catch (Exception e) {
                    messages = e.Message;
                    System.Console.WriteLine(messages);
                    return false;
                }
            }

            // False with empty messages means no interpreter was found, and Resource relies on
            // this to fall back to the 32-bit environment.
            messages = string.Empty;
            return false;
        }

        /// <summary>
        /// Executes a process in a separate thread.
        /// </summary>
        /// <param name="proc"></param>
        private static void RunCmdLineInThread(object proc)
        {
            ((Process)proc).Start();
        }

        /// <summary>
        /// Copies an input stream to an output stream.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        public static void CopyStream(Stream input, Stream output)
        {
            // Copies in 8 KB chunks until Read returns 0 at end of stream.
            byte[] buffer = new byte[8 * 1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, read);
        }

        /// <summary>
        /// Gets the Python executable that matches the installed ArcGIS version.
        /// </summary>
        /// <param name="pythonDirectoryVersion">The version of python environment.</param>
        /// <returns>The path to the python executable.</returns>
        private static string FindPythonExecutable(string pythonDirectoryVersion)
        {
            string installDir = null;
            try
            {
                // E.g. version "10.2.2" reads HKLM\Software\ESRI\Python10.2.2. A missing key or
                // value is swallowed below and leaves installDir null.
                string registryKeyPath = "Software\\ESRI\\Python" + GetCurrentArcGISVersion();
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKeyPath))
                    installDir = (string)regKey.GetValue("PythonDir");

            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
            {
                // The version is appended without a separator, e.g. "ArcGISx64" and "10.2.2" give
                // "<PythonDir>\ArcGISx6410.2.2\python.exe".
                string pythonDir = pythonDirectoryVersion + GetCurrentArcGISVersion();
                installDir = Path.Combine(installDir, pythonDir);
                string executablePath = 
                    Path.Combine(installDir, PythonExecutableFilename);
                if (File.Exists(executablePath))
                    return executablePath;

                // Only the 64-bit lookup returns empty when python.exe is absent, so Resource
                // falls back to the 32-bit one. The 32-bit lookup, and any lookup without a
                // usable registry entry, throws instead.
                if (pythonDirectoryVersion == PythonArcGISx64Directory)
                    return string.Empty;
            }
                
            throw new ApplicationException(Properties.Resources.Error_PythonExecutableNotFound);
        }

        /// <summary>
        /// Gets the current version of ArcGIS from the registry.
        /// </summary>
        /// <returns>the current version of ArcGIS, i.e. "10.2.2"</returns>
        private static string GetCurrentArcGISVersion()
        {
            try
            {
                string currentVersion = "";
                // The version stays empty when no runtime is installed or the lookup fails, which
                // makes the registry key plain "Software\ESRI\Python".
                foreach (RuntimeInfo info in RuntimeManager.InstalledRuntimes)
                {
                    currentVersion = info.Version;
                    break;  // pick the first available installation on the machine
                }
                return currentVersion;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~MapserverResourcing()
        {
            try
            {
                // Any failure of the recursive delete is ignored, so the folder can be left
                // behind.
                Directory.Delete(_tempPath, true);
            }
            catch
            {
                // failure probably due to file remaining in use
            }
        }

    }
}
