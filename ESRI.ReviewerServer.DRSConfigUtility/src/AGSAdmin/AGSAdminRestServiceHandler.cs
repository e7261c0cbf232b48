/*
 * Wraps a server's admin REST endpoint. The constructor stores the credentials, changes
 * process-wide certificate and TLS settings on ServicePointManager, and fetches a token. Requests
 * then go through HttpAdminRestRequest or HttpUploadFile, which post to the base URL plus a path
 * and add the token to the query. The public methods list services across folders, start, stop and
 * restart services, upload a file, register or update an extension, and set a property on one
 * extension inside a service's configuration. The token, base URL, credentials and extension name
 * are shared fields; SetSOEProperty needs IsReviewerSOERegistered to have set the extension name
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin.JsonObjects;
using ESRI.ReviewerServer.DRSConfigUtility.Properties;

namespace ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin
{
    public class AGSAdminRestServiceHandler
    {
        /// <summary>
        /// One serializer serves every response; it maps JSON onto the nested result classes and
        /// onto Dictionary, ArrayList and object[] graphs for untyped reads.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// ServerCertificateValidationCallback is a static event and SecurityProtocol is static, so
        /// each new handler adds one more callback and changes the settings for every WebRequest in
        /// the process. The constructor connects at once, so a rejected login throws
        /// ArgumentException from GetSecurityToken and no handler is returned.
        /// </summary>
        public AGSAdminRestServiceHandler(string user, string password, string url = "http://localhost:6080/arcgis/admin")
        {
            // register the certificate validation callback
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            // make sure TLS handshake is made with strong enough encryption
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            _user = user;
            // The plain password is copied into a read-only SecureString; only GetSecurityToken
            // turns it back into text, and only for the length of one request.
            _password = new SecureString();
            foreach (var c in password)
                _password.AppendChar(c);
            _password.MakeReadOnly();
            // Every path suffix starts with '/', so trailing slashes are trimmed. For example, a
            // base URL ending in "admin/" plus "/services" would otherwise produce
            // "admin//services".
            _url = url.TrimEnd('/');
            ConnectToAGS();
        }

        /// <summary>
        /// Returns true only when a token was parsed and its expiry is still in the future. An
        /// error reply from the server throws rather than returning false.
        /// </summary>
        public bool ConnectToAGS()
        {
            GetSecurityToken();
            return _token != null && !_token.IsExpired();
        }

        /// <summary>
        /// The upload is sent as multipart form data to /uploads/upload with f=pjson and an empty
        /// description. The JSON reply is mapped onto UploadResponse, whose Item.itemID identifies
        /// the upload in later calls.
        /// </summary>
        public UploadResponse UploadFile(string fileFullPath)
        {
            if (_token == null || _token.IsExpired())
                ConnectToAGS();
            var nvc = new NameValueCollection();
            nvc.Add("f", "pjson");

            nvc.Add("description", "");
            var ret = HttpUploadFile("/uploads/upload", fileFullPath, "application/octet-stream", nvc);
            return _serializer.Deserialize<UploadResponse>(ret);
        }

        /// <summary>
        /// Returns the raw JSON text without checking it for errors, so the caller must inspect it;
        /// UpdateExtension below follows the same pattern.
        /// </summary>
        public string RegisterExtension(string itemId)
        {
            if (_token == null || _token.IsExpired())
                ConnectToAGS();

            var nvc = new NameValueCollection();
            nvc.Add("f", "pjson");
            nvc.Add("id", itemId);
            return HttpAdminRestRequest("/services/types/extensions/register", nvc);
        }

        public string UpdateExtension(string itemId)
        {
            if (_token == null || _token.IsExpired())
                ConnectToAGS();

            var nvc = new NameValueCollection();
            nvc.Add("f", "pjson");
            nvc.Add("id", itemId);
            return HttpAdminRestRequest("/services/types/extensions/update", nvc);
        }

        /// <summary>
        /// Only the root listing is checked for an error reply. Its services list is extended in
        /// place with the services of each folder and then returned. Folder replies are not checked
        /// for errors.
        /// </summary>
        public IEnumerable<JsonService> GetServices()
        {
            if (_token == null || _token.IsExpired())
                ConnectToAGS();

            var nvc = new NameValueCollection();
            nvc.Add("f", "pjson");
            // find any folders defined
            var responseString = HttpAdminRestRequest("/services", nvc);
            string errorMessage;
            if (JsonResponseIsError(responseString, out errorMessage))
                throw new Exception(errorMessage);
            var response = _serializer.Deserialize<JsonArcGISServerInformation>(responseString);
            var services = response.services;

            // Example: if the root has service A and folders ["F"], a second request goes to
            // /services/F, and its services are added after A.
            foreach (var folderName in response.folders)
            {
                responseString = HttpAdminRestRequest("/services/" + folderName, nvc);
                var subFolderResponse = _serializer.Deserialize<JsonArcGISServerInformation>(responseString);
                foreach (var service in subFolderResponse.services)
                    services.Add(service);
            }
            return services;
        }

        /// <summary>
        ///     Start an AGS Service
        /// </summary>
        /// <param name="service">service name without folder</param>
        /// <param name="detailedMessage"> the details of the erroneous response</param>
        /// <returns>True for success otherwise check </returns>
        public bool StartService(JsonService service, out string detailedMessage)
        {
            if (_token == null || _token.IsExpired())
                ConnectToAGS();
            var startResponse = ChangeServiceState(service, "Start");
            var response = _serializer.Deserialize<Dictionary<string, object>>(startResponse);
            var responseState = response["status"] as string;
            if ("error".Equals(responseState, StringComparison.InvariantCultureIgnoreCase))
            {
                detailedMessage = startResponse;
                return false;
            }
            if ("warning".Equals(responseState, StringComparison.InvariantCultureIgnoreCase))
            {
                detailedMessage = startResponse;
                return false;
            }
            detailedMessage = null;
            return true;
        }

        /// <summary>
        ///     Stop an AGS Service
        /// </summary>
        /// <param name="service">service name without folder</param>
        /// <returns> True for success otherwise check </returns>
        public bool StopService(JsonService service)
        {
            if (_token == null || _token.IsExpired())
                ConnectToAGS();
            var stopResponse = ChangeServiceState(service, "Stop");
            // The reply is not parsed. The method returns false if the lowercased text contains
            // "error" anywhere in it.
            return !stopResponse.ToLower().Contains("error");
        }

        /// <summary>
        ///     Restarts an AGS service
        /// </summary>
        /// <param name="service">service name without folder</param>
        /// <returns>concatenated string containing relevant messages</returns>
        public string RestartService(JsonService service)
        {
            if (_token == null || _token.IsExpired())
                ConnectToAGS();
            // The service is always stopped first and then started, even if the stop fails. Both
            // raw replies are returned together in one string.
            return "Stop: " + ChangeServiceState(service, "Stop") + " Start: " + ChangeServiceState(service, "Start");
        }

        /// <param name="selectedService">the selectedService</param>
        /// <returns>path of the service msd </returns>
        public string GetServiceMsdFilePath(JsonService selectedService)
        {
            // This method does not renew the token itself; HttpAdminRestRequest does so when the
            // token has expired. It returns null when "properties" is not an object, and throws if
            // "filePath" is missing.
            var serviceConfig = GetServiceConfiguration(selectedService);
            var serviceProperties = serviceConfig["properties"] as Dictionary<string, object>;
            return (serviceProperties != null) ? serviceProperties["filePath"] as string : null;
        }

        public string SetSOEProperty(JsonService service, string propertyName, string propertyValue)
        {
            if (_token == null || _token.IsExpired())
                ConnectToAGS();
            // The full configuration is fetched, the extension entry is found or added, the
            // extension is enabled and the property is set, and then the whole configuration is
            // posted back through EditService.
            var serviceConfig = GetServiceConfiguration(service);

            var drsExtension = GetDRSExtension(serviceConfig);
            if (drsExtension == null)
                return Resources.Error_DRSExtensionNotFound;

            drsExtension.enabled = true;
            drsExtension.properties[propertyName] = propertyValue;

            var setResponse = EditService(service, serviceConfig);
            var response = _serializer.Deserialize<Dictionary<string, object>>(setResponse);
            var status = response["status"] as string;
            // If the edit reply has a status, it is appended to the resource message; otherwise
            // the raw reply is returned.
            return (status != null) ? Resources.Message_SetSOEPropertyStatus + status : setResponse;
        }

        /// <summary>
        /// Looks for the entry whose typeName equals _soeName. If none is found, the server's
        /// default definition is appended to the configuration's own extension list. Returns null
        /// only when the configuration has no "extensions" array, and throws when the server does
        /// not know the type.
        /// </summary>
        private JsonExtension GetDRSExtension(Dictionary<string, object> config)
        {
            var extensions = config["extensions"] as ArrayList;
            if (extensions == null)
                return null;

            // Cast throws InvalidCastException if any entry in the list is not a JSON object.
            var extensionDictionary = extensions.Cast<Dictionary<string, object>>()
                .FirstOrDefault(@extension => _soeName.Equals(@extension["typeName"]));
            JsonExtension athenaExtension;
            if (extensionDictionary != null)
            {
                athenaExtension = new JsonExtension(extensionDictionary);
            }
            else
            {
                athenaExtension = GetDefaultJsonExtension(_soeName);
                if (athenaExtension == null)
                    throw new ApplicationException(Resources.Error_DRSExtensionNotFound);
                extensions.Add(athenaExtension.ToDictionary());
            }
            return athenaExtension;
        }

        /// <summary>
        /// Scans ExtensionTypes from the MapServer types listing for the first entry whose Name
        /// matches. It copies that entry's name, its Info.AllWebCapabilities and its default
        /// Properties, and returns null when no entry matches.
        /// </summary>
        private JsonExtension GetDefaultJsonExtension(string soeName)
        {
            JsonExtension athenaExtension = null;
            var nvc = new NameValueCollection {{"f", "pjson"}};
            var availableExtensions = HttpAdminRestRequest("/services/types/MapServer/types", nvc);
            var extensions = (ArrayList)_serializer.Deserialize<Dictionary<string,object>>(availableExtensions)["ExtensionTypes"];
            foreach (Dictionary<string, object> dictionary in extensions)
            {
                if (!soeName.Equals(dictionary["Name"])) continue;
                athenaExtension = new JsonExtension
                {
                    typeName = dictionary["Name"].ToString(),
                    capabilities = ((Dictionary<string, object>) dictionary["Info"])["AllWebCapabilities"].ToString(),
                    properties = (Dictionary<string, object>) dictionary["Properties"]
                };
                break;
            }
            return athenaExtension;
        }

        private Dictionary<string, object> GetServiceConfiguration(JsonService service)
        {
            var nvc = new NameValueCollection {{"f", "pjson"}};
            // The request path is built from JsonService's string form, so that form must match
            // the server's path for the service.
            var serviceConfigRequest = "/services/" + service;
            var response = HttpAdminRestRequest(serviceConfigRequest, nvc);
            return _serializer.Deserialize<Dictionary<string, object>>(response);
        }

        private string EditService(JsonService service, Dictionary<string, object> newConfiguration)
        {
            // The entire edited configuration is sent as a single JSON string in the "service"
            // form field.
            var nvc = new NameValueCollection
            {
                {"service", _serializer.Serialize(newConfiguration)},
                {"f", "pjson"}
            };
            var editServiceRequest = "/services/" + service + "/edit";
            return HttpAdminRestRequest(editServiceRequest, nvc);
        }

        private string ChangeServiceState(JsonService service, string newState)
        {
            var nvc = new NameValueCollection {{"f", "pjson"}};
            var changeStateRequest = "/services/" + service + "/" + newState;
            return HttpAdminRestRequest(changeStateRequest, nvc);
        }

        /// <summary>
        /// Expects _token to have been set by an earlier GetSecurityToken and renews it only when
        /// it has expired. The token goes in the query string and the parameters go in the form
        /// body. When the server returns a non-success HTTP status, GetResponse throws
        /// WebException.
        /// </summary>
        private string HttpAdminRestRequest(string urlSuffix, NameValueCollection nvc)
        {
            if (_token.IsExpired())
                GetSecurityToken();

            var request = WebRequest.Create(CreateUriWithToken(urlSuffix));

            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            // Build a string with all the parameters in the required format.
            string postData = "";
            // Only the values are URL-encoded. For example, {f: pjson, id: abc} produces
            // "f=pjson&id=abc&", and the trailing '&' is removed below.
            foreach (string item in nvc.Keys) {
                postData += string.Format("{0}={1}&", item, WebUtility.UrlEncode(nvc[item]));
            }
            var bytes = Encoding.UTF8.GetBytes(postData.TrimEnd('&'));
            // ContentLength is set from the UTF-8 byte count rather than the character count, so
            // values with multi-byte characters get the correct length.
            request.ContentLength = bytes.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                // Send the data.
                requestStream.Write(bytes, 0, bytes.Length);
            }

            var response = request.GetResponse();
            string responsestring;
            using (Stream responseStream = response.GetResponseStream())
            {
                responsestring = new StreamReader(responseStream).ReadToEnd();
            }
            response.Close();
            return responsestring;
        }

        /// <summary>
        /// The server's certificate is accepted only when SslPolicyErrors.None is reported. Because
        /// the callback is global, this check applies to all HTTPS requests in the process.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender,
                                                      X509Certificate certificate,
                                                      X509Chain chain,
                                                      SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// UriBuilder.Query returns the query with a leading '?', which Substring(1) strips before
        /// the token is appended. For example, "?a=1" becomes "a=1&amp;token=T"; with no query,
        /// only "token=T" is set.
        /// </summary>
        private Uri CreateUriWithToken(string urlSuffix)
        {
            var uri = new UriBuilder(_url + urlSuffix);
            var tokenParam = @"token=" + _token.Token;
            if (uri.Query != null && uri.Query.Length > 1)
                uri.Query = uri.Query.Substring(1) + "&" + tokenParam;
            else
                uri.Query = tokenParam;
            return uri.Uri;
        }

        /// <summary>
        /// Posts the user name and password as form fields to generateToken. An error reply throws
        /// ArgumentException; otherwise the reply replaces _token.
        /// </summary>
        private void GetSecurityToken()
        {
            WebRequest request = WebRequest.Create(_url + "/generateToken");
            request.Method = "POST";
            // The password is copied into an unmanaged BSTR only long enough to build the request
            // body. The finally block zeroes and frees the BSTR even if encoding throws.
            var unmanagedString = Marshal.SecureStringToBSTR(_password);

            byte[] bytes;
            try
            {
                var postData = string.Format("username={0}&password={1}&client=requestip&expiration=30&f=json",
                    WebUtility.UrlEncode(_user),
                    WebUtility.UrlEncode(Marshal.PtrToStringBSTR(unmanagedString)));

                bytes = Encoding.UTF8.GetBytes(postData);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(unmanagedString);
            }

            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = bytes.Length;

            using (var requestStream = request.GetRequestStream())
            {
                // Send the data.
                requestStream.Write(bytes, 0, bytes.Length);
            }

            var response = request.GetResponse();
            string responsestring;
            using (Stream responseStream = response.GetResponseStream())
            {
                responsestring = new StreamReader(responseStream).ReadToEnd();
            }
            response.Close();
            string message;
            if (JsonResponseIsError(responsestring, out message))
                throw new ArgumentException(message);
            _token = _serializer.Deserialize<SecurityToken>(responsestring);
        }

        private static bool JsonResponseIsError(string jsonResponse, out string message)
        {
            message = "";
            // Only bodies containing "error" anywhere are parsed, and only a status of "error" or an
            // "error" member makes them an error; the word in a service name does not. If
            // "messages" is present but empty, the message stays "".
            if (!jsonResponse.Contains("error")) return false;

            var jsSerializer = new JavaScriptSerializer();
            // A reply whose top-level JSON is an array rather than an object makes this cast throw
            // InvalidCastException.
            var jsonObject = (Dictionary<string, object>)jsSerializer.DeserializeObject(jsonResponse);
            object status;
            jsonObject.TryGetValue("status", out status);
            if (!"error".Equals(status as string, StringComparison.InvariantCultureIgnoreCase) && !jsonObject.ContainsKey("error"))
                return false;

            if (!jsonObject.ContainsKey("messages"))
            {
                message = jsonResponse;
            }
            else
            {
                // Only the first element of "messages" becomes the message. If "messages" is not a
                // JSON array, the message stays "".
                var messages = jsonObject["messages"] as object[];
                if (messages != null && messages.Length > 0)
                    message = messages[0].ToString();
            }
           

            return true;
        }

        /// <summary>
        /// _token stays null until the first successful GetSecurityToken; _soeName is set only by
        /// IsReviewerSOERegistered.
        /// </summary>
        private SecurityToken _token;
        private string _url;
        private string _user;

        private SecureString _password;
        private string _soeName;

        /// <summary>
        /// Extracts the embedded resource whose name ends in "reviewer.sd" to a fixed temp path,
        /// overwriting any earlier copy. It uploads that file and then requests the upload's
        /// serviceconfiguration.json using the returned itemID. First throws if no resource name
        /// matches.
        /// </summary>
        public void PublishNewService(string name, string folderName = "/")
        {
            var tempFile = Path.Combine(Path.GetTempPath(), "reviewer.sd");
            var assembly = Assembly.GetAssembly(GetType());
            var resourcePath = assembly.GetManifestResourceNames().First(res => res.EndsWith("reviewer.sd"));
            using (var resource = assembly.GetManifestResourceStream(resourcePath))
            {
                using (var file = File.Create(tempFile))
                {
                    MapserverResourcing.CopyStream(resource, file);
                }
            }

            var response = UploadFile(tempFile);

            var nvc = new NameValueCollection { { "f", "pjson" } };
            HttpAdminRestRequest("/uploads/" + response.Item.itemID + "/serviceconfiguration.json",nvc); 
        }

        /// <summary>
        /// Finds the "ESRI.ReviewerServer.soe" key case-insensitively and stores the "name" or
        /// "Name" value of the first entry in _soeName. A missing key, an empty list or a wrong
        /// type is caught and gives false.
        /// </summary>
        public bool IsReviewerSOERegistered()
        {
            var availableExtensions = HttpAdminRestRequest("/services/types/extensions", new NameValueCollection { { "f", "pjson" } });
            var responseDictionary = _serializer.Deserialize<Dictionary<string, object>>(availableExtensions);
            if (responseDictionary == null || responseDictionary.Count == 0) return false;
            try
            {
                var athenaExtension = responseDictionary.First(pair => pair.Key.Equals("ESRI.ReviewerServer.soe", StringComparison.InvariantCultureIgnoreCase));
                var extensionDetails = (Dictionary<string, object>)((ArrayList)athenaExtension.Value)[0];
                if (extensionDetails.ContainsKey("name"))
                {
                    _soeName = (string)extensionDetails["name"];
                }
                else if (extensionDetails.ContainsKey("Name"))
                {
                    _soeName = (string)extensionDetails["Name"];
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the multipart body by hand: a boundary line before each form field, then the file
        /// part named itemFile, with the full local path as its filename. The file is copied in
        /// 4096-byte chunks, and the closing boundary ends with "--".
        /// </summary>
        private string HttpUploadFile(string urlSuffix, string file, string contentType, NameValueCollection nvc)
        {
            if (_token.IsExpired())
                GetSecurityToken();

            var uri = CreateUriWithToken(urlSuffix);
            // The boundary comes from the current tick count in hex, so it changes on every call.
            // The separator adds CRLF and "--", which means the body starts with a CRLF before the
            // first part.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            var wr = (HttpWebRequest)WebRequest.Create(uri);

  
            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            wr.Method="POST";
            wr.KeepAlive = true;
            Stream rs = wr.GetRequestStream();

            const string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            foreach (string key in nvc.Keys)
            {
                rs.Write(boundarybytes, 0, boundarybytes.Length);
                string formitem = string.Format(formdataTemplate, key, nvc[key]);
                byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                rs.Write(formitembytes, 0, formitembytes.Length);
            }
            rs.Write(boundarybytes, 0, boundarybytes.Length);

            const string headerTemplate =
                "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            var header = string.Format(headerTemplate, "itemFile", file, contentType);
            var headerbytes = Encoding.UTF8.GetBytes(header);
            rs.Write(headerbytes, 0, headerbytes.Length);

            using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                var buffer = new byte[4096];
                int bytesRead;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    rs.Write(buffer, 0, bytesRead);
                }
            }

            byte[] trailer = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            rs.Write(trailer, 0, trailer.Length);
            rs.Close();

            WebResponse wresp = null;
            try
            {
                // A failure while getting or reading the response closes it and is rethrown; once
                // read, closing its stream closes the response as well.
                wresp = wr.GetResponse();
                // Disposing the reader closes the response stream, and closing that stream also
                // releases the response when the read succeeds.
                using (var responseStream = wresp.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                    return reader.ReadToEnd();
            }
            catch (Exception)
            {
                if (wresp != null)
                {
                    wresp.Close();
                    wresp = null;
                }
                throw;
            }
            finally
            {
                wr = null;
            }
        }

        internal class SecurityToken
        {
            public string Token = "";
            public long Expires = long.MinValue;

            /// <summary>
            ///     Checks if the token is expired
            /// </summary>
            /// <returns>boolean, true is expired</returns>
            public bool IsExpired()
            {
                // Expires counts milliseconds since the Unix epoch in UTC. For example, an Expires
                // of 60000 falls one minute after the epoch, so it is earlier than now and the
                // token counts as expired.
                var datetime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                datetime = datetime.AddMilliseconds(Expires);
                return datetime < DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Mapped from the upload reply; PublishNewService reads Item.itemID to build the path for
        /// the next request.
        /// </summary>
        public class UploadResponse
        {
            public string Status;
            public UploadResponseItem Item;
        }

        public class UploadResponseItem
        {
            public string itemID;
            public string itemName;
            public string description;
            public string pathOnServer;
            public long date;
            public bool committed;
        }
    }
}
