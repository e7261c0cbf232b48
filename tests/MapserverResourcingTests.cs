/*
 * Runs ResourceServiceExample.exe under Mono against a site whose one service, Reviewer/Map, is
 * stopped. It uses the first python3 on PATH, with the stubs folder on PYTHONPATH, and also calls
 * MapserverResourcing.Resource directly to check how it refuses bad input. The map documents are
 * small JSON files of layers, whose workspace paths the script rewrites.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class MapserverResourcingTests
    {
        /// <summary>
        /// Four folders up from the test binaries is the folder that holds both the stubs folder
        /// and the utility project.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        static readonly string Example = Path.Combine(Root, "ESRI.ReviewerServer.DRSConfigUtility", "bin", "ResourceServiceExample.exe");
        /// <summary>
        /// If no python3 is on PATH, First throws in the type initializer, and every test of this
        /// class fails.
        /// </summary>
        static readonly string Python = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, "python3")).First(File.Exists);

        const string MapDocument = "{'layers':[{'name':'Points','workspacePath':'old.sde','datasetName':'REVTABLEPOINT'}]}";
        /// <summary>
        /// The service starts STOPPED, so a STARTED state after a run shows that the example
        /// restarted it.
        /// </summary>
        const string SiteJson = @"{'username':'admin','password':'secret','items':[],'extensions':{},'folders':{'/':[],'Reviewer':[
            {'serviceName':'Map','type':'MapServer','configuredState':'STOPPED','properties':{'filePath':'Map.msd'},'extensions':[]}]}}";

        static MapserverResourcingTests()
        {
            // Mono keeps the machine registry in this folder, for the tests and the exes they run,
            // so the keys the tests write stay out of the machine's own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }

        /// <summary>Runs the example exe under Mono on the site's service Reviewer/Map, whose MXD is <paramref name="mxd"/>.</summary>
        static int RunExample(Site site, string mxd, string python, out string output)
        {
            // The MXD must lie beside the MSD with the same base name: Map.msd leads Resource to
            // Map.mxd.
            File.WriteAllText(Path.Combine(site.Folder, "Map.msd"), MapDocument.Replace('\'', '"'));
            File.WriteAllText(Path.Combine(site.Folder, "Map.mxd"), mxd);
            // Resource refuses a workspace that does not exist, so the new.gdb folder is created
            // first.
            Directory.CreateDirectory(Path.Combine(site.Folder, "new.gdb"));
            Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(Root, "stubs"));
            // The arguments follow the example's usage: admin url, user, password, service, new
            // workspace and python executable.
            return Mono.Run(Example, site.Url + " admin secret Reviewer/Map.MapServer \"" + Path.Combine(site.Folder, "new.gdb") + "\" \"" + python + "\"", out output);
        }

        [Fact]
        public void ExampleResourcesTheServiceMapDocumentAndRestartsIt()
        {
            using (var site = new Site(SiteJson))
            {
                string output;
                Assert.Equal(0, RunExample(site, MapDocument.Replace('\'', '"'), Python, out output));
                var newWorkspace = Path.Combine(site.Folder, "new.gdb");
                Assert.Contains("Layer Points: old.sde -> " + newWorkspace, output);
                // Either of the example's two printed results, from Resource or from
                // RestartService, can give this True.
                Assert.Contains("True", output);
                foreach (var document in new[] { "Map.mxd", "Map.msd" })
                    Assert.Contains("\"workspacePath\": \"" + newWorkspace + "\"", File.ReadAllText(Path.Combine(site.Folder, document)));
                Assert.Equal("STARTED", site.Service("Reviewer", "Map")["configuredState"]);

                // A script that writes more than the output pipe holds runs to its end.
                var layers = string.Join(",", Enumerable.Repeat("{'name':'Points','workspacePath':'old.sde','datasetName':'REVTABLEPOINT'}", 2000));
                // Two thousand layers give enough output to fill the pipe, so exit code 0 shows
                // the script's output is read while it runs, not only after it ends.
                Assert.Equal(0, RunExample(site, ("{'layers':[" + layers + "]}").Replace('\'', '"'), Python, out output));

                // With no python executable given and only the 32-bit Python registered, that one is used.
                var pythonDir = Path.Combine(site.Folder, "Python");
                var python32 = Path.Combine(pythonDir, "ArcGIS", "python.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(python32));
                // The fake 32-bit python.exe is a shell script that forwards every argument to the
                // real python3, and chmod makes it executable.
                File.WriteAllText(python32, "#!/bin/sh\nexec \"" + Python + "\" \"$@\"\n");
                Process.Start("chmod", "+x \"" + python32 + "\"").WaitForExit();
                // Registry writes go to the temporary registry set up in the static constructor,
                // not to the machine's own.
                using (var key = Registry.LocalMachine.CreateSubKey(@"Software\ESRI\Python"))
                    key.SetValue("PythonDir", pythonDir);
                var exitCode = RunExample(site, MapDocument.Replace('\'', '"'), "", out output);
                // The key is deleted before the asserts, so a failing assert does not leave it
                // behind for the other tests.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\ESRI");
                Assert.Equal(0, exitCode);
                Assert.Contains("Executing command: \"" + python32 + "\"", output);
            }
        }

        [Fact]
        public void ExampleReportsAScriptThatFails()
        {
            using (var site = new Site(SiteJson))
            {
                string output;
                // An MXD that is not a map document makes the script fail: the exit code is 1, an
                // error is printed, and Resource returns False.
                Assert.Equal(1, RunExample(site, "not a map document", Python, out output));
                Assert.Contains("Error: ", output);
                Assert.Contains("False", output);
            }
        }

        [Fact]
        public void ResourceRefusesMissingInputsAndAMissingPython()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var msd = Path.Combine(folder, "Map.msd");
            var resourcing = new MapserverResourcing();
            string messages;

            // Checks run in a fixed order: MSD, then the MXD beside it, then the workspace, then
            // Python. Each later step creates what the previous one found missing.
            var error = Assert.Throws<ArgumentException>(() => resourcing.Resource(msd, folder, out messages));
            Assert.Equal("The MSD is not accessible at: " + msd, error.Message);
            File.WriteAllText(msd, "");
            error = Assert.Throws<ArgumentException>(() => resourcing.Resource(msd, folder, out messages));
            Assert.Equal("The MXD is not accessible at: " + Path.Combine(folder, "Map.mxd"), error.Message);
            File.WriteAllText(Path.Combine(folder, "Map.mxd"), "");
            var workspace = Path.Combine(folder, "missing.gdb");
            error = Assert.Throws<ArgumentException>(() => resourcing.Resource(msd, workspace, out messages));
            Assert.Equal("The new workspace is not accessible at: " + workspace, error.Message);

            // No python is given and the fresh temporary registry has no Python key, so no
            // executable can be found.
            var noPython = Assert.Throws<ApplicationException>(() => resourcing.Resource(msd, folder, out messages));
            Assert.Equal("The Python executable was not found.", noPython.Message);
        }
    }
}
