/*
 * Runs InstallUploadsOperation.exe under Mono on a temporary install folder with
 * bin/ServerTypes.dat and checks its exit codes and its changes to that file. It must add Uploads
 * to the MapServer type's capabilities only, and only once. It accepts the install folder, its bin
 * folder or the file itself, and leaves a non-XML file as it was.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class InstallUploadsOperationTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallUploadsOperation.exe");

        static string NewInstallFolder(string serverTypesDat)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            File.WriteAllText(Path.Combine(folder, "bin", "ServerTypes.dat"), serverTypesDat);
            return folder;
        }

        [Fact]
        public void AppendsUploadsToMapServerOnce()
        {
            var folder = NewInstallFolder(
                "<ServerObjectTypes><ServerObjectType><Name>GeocodeServer</Name><Info><AllWebCapabilities>Geocode</AllWebCapabilities></Info></ServerObjectType>" +
                "<ServerObjectType><Name>MapServer</Name><Info><AllWebCapabilities>Map,Query</AllWebCapabilities></Info></ServerObjectType></ServerObjectTypes>");
            var file = Path.Combine(folder, "bin", "ServerTypes.dat");
            string output;

            // The quotes keep a temporary path with spaces as one argument.
            Assert.Equal(0, Mono.Run(Exe, "\"" + folder + "\"", out output));
            var modified = File.ReadAllText(file);
            Assert.Contains("<AllWebCapabilities>Map,Query,Uploads</AllWebCapabilities>", modified);
            Assert.Contains("<AllWebCapabilities>Geocode</AllWebCapabilities>", modified);

            // The second run is given the bin folder and must leave the file byte for byte as the
            // first run wrote it, so Uploads is not added again.
            Assert.Equal(0, Mono.Run(Exe, "\"" + Path.Combine(folder, "bin") + "\"", out output));
            Assert.Equal(modified, File.ReadAllText(file));
        }

        [Fact]
        public void RefusesMissingArgumentPathAndNonXmlFile()
        {
            string output;
            Assert.Equal(2, Mono.Run(Exe, "", out output));
            Assert.Contains("Usage: InstallUploadsOperation.exe", output);

            // A path that does not exist gets the usage exit code 2.
            Assert.Equal(2, Mono.Run(Exe, "/no/such/folder", out output));

            var folder = NewInstallFolder("not xml");
            var file = Path.Combine(folder, "bin", "ServerTypes.dat");
            // An existing file is accepted as the target, so a file that is not XML gives 1, not
            // 2.
            Assert.Equal(1, Mono.Run(Exe, "\"" + file + "\"", out output));
            Assert.Equal("not xml", File.ReadAllText(file));
        }
    }
}
