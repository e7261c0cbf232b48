using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace InstallUploadsOperation
{
    public class InstallUploadsOperationProgram
    {
        #region Private Constants

        const int SUCCESS = 0;
        const int ERROR = 1;
        const int PARAMETERS_ERROR = 2;

        #endregion Private Constants

        #region Application Entry Point

        private static int Main(string[] args)
        {
            string filePath = null;

            if (args != null && args.Length > 0)
            {
                // 10.4 upgrade sometimes appends '"' to the path
                string programArg = args[0].TrimEnd('"');

                // The argument may be the install folder, its bin folder, or the file itself; the
                // first step descends only when a bin folder is there, the second only when the
                // current path is a directory.
                if (Directory.Exists(Path.Combine(programArg, "bin")))
                {
                    programArg = Path.Combine(programArg, "bin");
                }

                if (Directory.Exists(programArg))
                {
                    programArg = Path.Combine(programArg, "ServerTypes.dat");
                }

                if (File.Exists(programArg))
                {
                    filePath = programArg;
                }
                else
                {
                    Console.WriteLine("Path doesn't exist or is not accessible: " + programArg);
                    return PARAMETERS_ERROR;
                }
            }
            else
            {
                WriteUsage();
                return PARAMETERS_ERROR;
            }

            return ModifyServerTypesDat(filePath);
        }

        #endregion Application Entry Point

        /// <summary>
        /// Basic usage message for this console application.
        /// </summary>
        static void WriteUsage()
        {
            Console.WriteLine("Usage: InstallUploadsOperation.exe <ArcGIS Server Install location>");
            Console.WriteLine("Example: InstallUploadsOperation.exe \"C:\\Program Files\\ArcGIS\\Server\\\"");
        }

        static int ModifyServerTypesDat(string serverTypesDatLocation)
        {
            Console.WriteLine("Trying to modify " + serverTypesDatLocation);

            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps external DTDs and entities from being fetched while
                // loading.
                doc.XmlResolver = null;
                doc.Load(serverTypesDatLocation);
                // The query takes only the first match; if no MapServer entry exists, MoveNext
                // returns false and ERROR is returned, the file left as it is.
                XPathNodeIterator iterator = doc.CreateNavigator().Select("//ServerObjectType[Name = 'MapServer']/Info/AllWebCapabilities");
                if (!iterator.MoveNext())
                {
                    Console.WriteLine("No MapServer capabilities found in " + serverTypesDatLocation);
                    return ERROR;
                }
                var nodeValue = iterator.Current.Value;

                // The check is case-insensitive and substring-based, so any capability containing
                // "uploads" counts as present and a second run leaves the file unchanged.
                if (nodeValue.ToLower().Contains("uploads"))
                {
                    Console.WriteLine("Done.");
                    return SUCCESS;
                }

                // Appends to the comma-separated list, e.g. "Map,Query" becomes
                // "Map,Query,Uploads"; an empty value becomes ",Uploads".
                nodeValue = nodeValue + ",Uploads";
                iterator.Current.SetValue(nodeValue);
                
                // Writing over the same file it was loaded from; the declaration is omitted, so
                // the saved file starts at the root element.
                var settings = new XmlWriterSettings() { CloseOutput = true, Indent = true, NewLineHandling = NewLineHandling.None, OmitXmlDeclaration = true };
                using (var writer = XmlWriter.Create(serverTypesDatLocation, settings))
                {
                    doc.Save(writer);
                }                
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return ERROR;
            }

            Console.WriteLine("Done.");
            return SUCCESS;
        }
    }
}
