/*
 * Writes a JSON site description to a new temp folder and starts an AdminServer on an unused
 * loopback port for that file. Url is the admin address built from that port. Read parses the file
 * again on each call, so it shows the file's current contents, and Service searches one folder of
 * it. Dispose stops the server but leaves the folder in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace Tests
{
    /// <summary>A site file in a new temp folder, served by the admin stand-in on a free loopback port.</summary>
    sealed class Site : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly string File;
        public readonly string Url;
        readonly AdminServer.AdminServer _server;

        public Site(string json)
        {
            Directory.CreateDirectory(Folder);
            File = Path.Combine(Folder, "site.json");
            // Single quotes become double quotes so callers can write JSON inside C# strings
            // without escaping. An apostrophe inside a value is converted too.
            System.IO.File.WriteAllText(File, json.Replace('\'', '"'));
            // Port 0 lets the OS pick a free port. The listener is stopped before AdminServer
            // starts so that the server can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://localhost:" + port + "/arcgis/admin";
            _server = new AdminServer.AdminServer(File, port);
            _server.Start();
        }

        /// <summary>The site as the stand-in wrote it back.</summary>
        public Dictionary<string, object> Read()
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(File));
        }

        /// <summary>The stored configuration of a service.</summary>
        public Dictionary<string, object> Service(string folder, string serviceName)
        {
            // The casts expect the layout folders, then folder name, then an array of service
            // objects. A missing folder throws KeyNotFoundException instead of returning null.
            foreach (Dictionary<string, object> service in (ArrayList)((Dictionary<string, object>)Read()["folders"])[folder])
                if (serviceName.Equals(service["serviceName"]))
                    return service;
            // Returned when no service in the folder has that serviceName.
            return null;
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }
}
