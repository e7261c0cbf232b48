using System;
using System.Linq;
using ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin;

namespace ESRI.ReviewerServer.DRSConfigUtility.Example
{
    /// <summary>
    /// Points the map document of a service at a new workspace, then restarts the service.
    /// </summary>
    public class ResourceServiceExample
    {
        private static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: ResourceServiceExample.exe <admin url> <user> <password> <folder/name.type> <new workspace> [python executable]");
                return 2;
            }

            var handler = new AGSAdminRestServiceHandler(args[1], args[2], args[0]);
            var service = handler.GetServices().First(s => s.ToString() == args[3]);
            var msdLocation = handler.GetServiceMsdFilePath(service);

            // Resource writes the script's messages to the console itself.
            string messages;
            var succeeded = new MapserverResourcing().Resource(msdLocation, args[4], out messages, args.Length > 5 ? args[5] : null);
            Console.WriteLine(succeeded);
            Console.WriteLine(handler.RestartService(service));
            // Mono can wait for a long time at a normal exit, or abort, once the process has run a
            // child process and web requests; Environment.Exit ends it at once.
            var exitCode = succeeded ? 0 : 1;
            Environment.Exit(exitCode);
            return exitCode;
        }
    }
}
