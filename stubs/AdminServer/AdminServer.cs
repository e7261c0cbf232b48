// Stand-in for the GIS server's admin REST API, a host program that can't be had here. It serves
// only the endpoints AGSAdminRestServiceHandler calls, computes every answer from the site file it
// is started with and the request, and writes every change back to that file.
// Start: mono AdminServer.exe <site file> [port], port 6080 unless given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace AdminServer
{
    public class AdminServer
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        private readonly string _siteFile;
        private readonly Dictionary<string, object> _site;

        public AdminServer(string siteFile, int port)
        {
            _siteFile = Path.GetFullPath(siteFile);
            _site = _serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(_siteFile));
            _listener.Prefixes.Add("http://localhost:" + port + "/arcgis/admin/");
        }

        public static void Main(string[] args)
        {
            var server = new AdminServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 6080);
            server.Start();
            Console.WriteLine("Serving " + args[0] + " at " + server._listener.Prefixes.First());
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Substring("/arcgis/admin/".Length);
                string answer;
                try
                {
                    // The token is read only from the query string; the ArcGIS Server admin API
                    // also accepts it as a field of a POST form.
                    answer = Answer(path, ReadForm(context.Request), context.Request.QueryString["token"]);
                }
                catch (Exception e)
                {
                    answer = Error(e.Message);
                }
                Console.WriteLine(context.Request.HttpMethod + " " + path + " -> " + (answer.Length > 80 ? answer.Substring(0, 80) + "..." : answer));
                var bytes = Encoding.UTF8.GetBytes(answer);
                // Every answer is JSON whatever the f parameter says, unlike the admin API, which
                // answers HTML unless f=json is asked for.
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The url-encoded or multipart form; a file part's bytes are held as a Latin-1 string, one
        /// char a byte, and its file name under "&lt;name&gt;.filename".
        /// </summary>
        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var text = Latin1.GetString(body.ToArray());
            var contentType = request.ContentType ?? "";
            if (!contentType.StartsWith("multipart/form-data"))
                return HttpUtility.ParseQueryString(text, Encoding.UTF8);

            var form = new NameValueCollection();
            var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length);
            foreach (var part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                var headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0) continue;
                var headers = part.Substring(0, headerEnd);
                var name = Regex.Match(headers, "name=\"([^\"]*)\"").Groups[1].Value;
                var content = part.Substring(headerEnd + 4);
                form[name] = content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content;
                var fileName = Regex.Match(headers, "filename=\"([^\"]*)\"");
                if (fileName.Success)
                    form[name + ".filename"] = fileName.Groups[1].Value;
            }
            return form;
        }

        private string Answer(string path, NameValueCollection form, string token)
        {
            if (path == "generateToken")
                return GenerateToken(form);
            DateTime expires;
            if (token == null || !_tokens.TryGetValue(token, out expires))
                return Error("Invalid token.");
            if (expires < DateTime.UtcNow)
                return Error("Token expired.");

            if (path == "services")
                return ListFolder("/");
            if (path == "uploads/upload")
                return Upload(form);
            if (path == "services/types/extensions")
                return _serializer.Serialize(_site["extensions"]);
            if (path == "services/types/extensions/register" || path == "services/types/extensions/update")
                return RegisterExtension(form["id"], path.EndsWith("update"));
            if (path == "services/types/MapServer/types")
                return ExtensionTypes();

            var itemConfiguration = Regex.Match(path, "^uploads/([^/]+)/serviceconfiguration.json$");
            if (itemConfiguration.Success)
                return ItemConfiguration(itemConfiguration.Groups[1].Value);

            if (path.StartsWith("services/"))
            {
                var service = path.Substring("services/".Length);
                if (Folders().ContainsKey(service))
                    return ListFolder(service);
                foreach (var folder in Folders())
                {
                    var configurations = (ArrayList)folder.Value;
                    for (var i = 0; i < configurations.Count; i++)
                    {
                        var name = ServiceName(folder.Key, (Dictionary<string, object>)configurations[i]);
                        if (service == name)
                            return ServiceConfiguration((Dictionary<string, object>)configurations[i]);
                        if (service.StartsWith(name + "/"))
                            return ChangeService(configurations, i, service.Substring(name.Length + 1), form);
                    }
                }
            }
            return Error("Not found: " + path);
        }

        private string GenerateToken(NameValueCollection form)
        {
            if (form["username"] != (string)_site["username"] || form["password"] != (string)_site["password"])
                return Error("Invalid username or password.");
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = DateTime.UtcNow.AddMinutes(int.Parse(form["expiration"]));
            return _serializer.Serialize(new { token, expires = (long)(_tokens[token] - Epoch).TotalMilliseconds });
        }

        private Dictionary<string, object> Folders()
        {
            return (Dictionary<string, object>)_site["folders"];
        }

        private static string ServiceName(string folder, Dictionary<string, object> configuration)
        {
            var service = configuration["serviceName"] + "." + configuration["type"];
            return folder == "/" ? service : folder + "/" + service;
        }

        private string ListFolder(string folder)
        {
            var services = ((ArrayList)Folders()[folder]).Cast<Dictionary<string, object>>()
                .Select(configuration => new { folderName = folder, serviceName = configuration["serviceName"], type = configuration["type"] });
            var folders = folder == "/" ? Folders().Keys.Where(name => name != "/") : new string[0];
            return _serializer.Serialize(new { folderName = folder, folders, services });
        }

        private string ServiceConfiguration(Dictionary<string, object> configuration)
        {
            // filePath is stored relative to the site file or in full, and answered in full.
            var properties = (Dictionary<string, object>)configuration["properties"];
            properties["filePath"] = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_siteFile), (string)properties["filePath"]));
            return _serializer.Serialize(configuration);
        }

        private string ChangeService(ArrayList configurations, int index, string operation, NameValueCollection form)
        {
            var configuration = (Dictionary<string, object>)configurations[index];
            if (operation == "edit")
                configurations[index] = _serializer.Deserialize<Dictionary<string, object>>(form["service"]);
            else if (operation.Equals("start", StringComparison.OrdinalIgnoreCase))
                configuration["configuredState"] = "STARTED";
            else if (operation.Equals("stop", StringComparison.OrdinalIgnoreCase))
                configuration["configuredState"] = "STOPPED";
            else
                return Error("Unknown operation: " + operation);
            return Save();
        }

        private string Upload(NameValueCollection form)
        {
            var itemID = "i" + Guid.NewGuid().ToString("N");
            var itemName = form["itemFile.filename"].Split('/', '\\').Last();
            var pathOnServer = Path.Combine(Path.GetDirectoryName(_siteFile), "uploads", itemID, itemName);
            Directory.CreateDirectory(Path.GetDirectoryName(pathOnServer));
            File.WriteAllBytes(pathOnServer, Latin1.GetBytes(form["itemFile"]));
            var item = new Dictionary<string, object>
            {
                { "itemID", itemID }, { "itemName", itemName }, { "description", form["description"] },
                { "pathOnServer", pathOnServer }, { "date", (long)(DateTime.UtcNow - Epoch).TotalMilliseconds }, { "committed", true }
            };
            ((ArrayList)_site["items"]).Add(item);
            Save();
            return _serializer.Serialize(new { status = "success", item });
        }

        private Dictionary<string, object> FindItem(string itemID)
        {
            return ((ArrayList)_site["items"]).Cast<Dictionary<string, object>>().FirstOrDefault(item => itemID.Equals(item["itemID"]));
        }

        private string ItemConfiguration(string itemID)
        {
            var item = FindItem(itemID);
            if (item == null)
                return Error("Unknown item: " + itemID);
            // The configuration is always a MapServer with no extensions, whatever the uploaded
            // file holds, while ArcGIS Server reads it from the uploaded service definition.
            return _serializer.Serialize(new
            {
                serviceName = Path.GetFileNameWithoutExtension((string)item["itemName"]),
                type = "MapServer",
                properties = new { filePath = item["pathOnServer"] },
                extensions = new object[0]
            });
        }

        /// <summary>
        /// Registers an uploaded extension file under its file name, or replaces the one registered
        /// under that name. The file's non-empty lines are the extension types it holds.
        /// </summary>
        private string RegisterExtension(string itemID, bool update)
        {
            var item = FindItem(itemID ?? "");
            if (item == null)
                return Error("Unknown item: " + itemID);
            var extensions = (Dictionary<string, object>)_site["extensions"];
            var fileName = (string)item["itemName"];
            if (!update && extensions.ContainsKey(fileName))
                return Error("Extension already registered: " + fileName);
            if (update && !extensions.ContainsKey(fileName))
                return Error("No extension registered to update: " + fileName);
            extensions[fileName] = File.ReadAllLines((string)item["pathOnServer"])
                .Select(line => line.Trim()).Where(line => line != "")
                .Select(line => new Dictionary<string, object> { { "name", line } }).ToArray();
            return Save();
        }

        private string ExtensionTypes()
        {
            var types = ((Dictionary<string, object>)_site["extensions"]).Values.Cast<IEnumerable>()
                .SelectMany(file => file.Cast<Dictionary<string, object>>())
                .Select(type => new { Name = type["name"], Info = new { AllWebCapabilities = "" }, Properties = new Dictionary<string, object>() });
            return _serializer.Serialize(new { ExtensionTypes = types });
        }

        private string Save()
        {
            File.WriteAllText(_siteFile, _serializer.Serialize(_site));
            return _serializer.Serialize(new { status = "success" });
        }

        private string Error(string message)
        {
            return _serializer.Serialize(new { status = "error", messages = new[] { message } });
        }
    }
}
