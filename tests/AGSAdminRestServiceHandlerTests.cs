/*
 * Tests AGSAdminRestServiceHandler over HTTP against a site built from SiteJson. Each test opens a
 * Site in a using block, signs in with the credentials that JSON holds, and calls handler methods.
 * It then checks both the handler's answers and what the server stored, read back through
 * site.Service, site.Read and site.File. The Reviewer folder's three services have a DRSSoe entry,
 * an empty extensions list and a null list, so SetSOEProperty meets each of those cases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin;
using ESRI.ReviewerServer.DRSConfigUtility.AGSAdmin.JsonObjects;
using Xunit;

namespace Tests
{
    public class AGSAdminRestServiceHandlerTests
    {
        /// <summary>
        /// Basemap's filePath is relative, so the server answers it joined to the site folder,
        /// which is what GetServiceMsdFilePathAnswersTheFullPath expects. WithSoe's extension has
        /// enabled as the string 'false' and an unrelated property, both of which SetSOEProperty
        /// must cope with.
        /// </summary>
        const string SiteJson = @"{'username':'admin','password':'secret','items':[],'extensions':{},'folders':{
            '/':[{'serviceName':'Basemap','type':'MapServer','configuredState':'STARTED','properties':{'filePath':'Basemap.msd'},'extensions':[]},
                {'serviceName':'errorReports','type':'MapServer'}],
            'Reviewer':[
              {'serviceName':'WithSoe','type':'MapServer','properties':{'filePath':'/data/WithSoe.msd'},
               'extensions':[{'typeName':'DRSSoe','capabilities':'','enabled':'false','properties':{'other':'1'}}]},
              {'serviceName':'WithoutSoe','type':'MapServer','properties':{'filePath':'WithoutSoe.msd'},'extensions':[]},
              {'serviceName':'NoExtensions','type':'MapServer','properties':{'filePath':'NoExtensions.msd'},'extensions':null}]}}";

        /// <summary>
        /// The constructor takes user, password and then the admin url, and signs in at once: a
        /// wrong password already throws from new.
        /// </summary>
        static AGSAdminRestServiceHandler SignIn(Site site)
        {
            return new AGSAdminRestServiceHandler("admin", "secret", site.Url);
        }

        /// <summary>
        /// The type is fixed to MapServer, so ToString gives "name.MapServer" in the root folder
        /// "/" and "folder/name.MapServer" elsewhere, as GetServices lists them.
        /// </summary>
        static JsonService Service(string folder, string name)
        {
            return new JsonService { folderName = folder, serviceName = name, type = "MapServer" };
        }

        /// <summary>Writes a file named <paramref name="fileName"/> into a new folder of the site.</summary>
        static string WriteFile(Site site, string fileName, string content)
        {
            // A new folder for each call lets a test write the same file name twice with different
            // content, as the register and update steps do, without the second write touching the
            // first file.
            var folder = Path.Combine(site.Folder, Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName), content);
            return Path.Combine(folder, fileName);
        }

        [Fact]
        public void SignsInAndRefusesAWrongPassword()
        {
            using (var site = new Site(SiteJson))
            {
                Assert.True(SignIn(site).ConnectToAGS());
                // The server's error message reaches the caller as the exception's message, word
                // for word.
                var error = Assert.Throws<ArgumentException>(() => new AGSAdminRestServiceHandler("admin", "wrong", site.Url));
                Assert.Equal("Invalid username or password.", error.Message);
            }
        }

        [Fact]
        public void GetServicesListsTheRootAndItsFolders()
        {
            using (var site = new Site(SiteJson))
            {
                var services = SignIn(site).GetServices().Select(service => service.ToString());
                // Root services come first, then each folder's services in the order the site
                // holds them.
                Assert.Equal(new[] { "Basemap.MapServer", "errorReports.MapServer", "Reviewer/WithSoe.MapServer", "Reviewer/WithoutSoe.MapServer", "Reviewer/NoExtensions.MapServer" }, services);
            }
        }

        [Fact]
        public void StartsStopsAndRestartsServices()
        {
            using (var site = new Site(SiteJson))
            {
                var handler = SignIn(site);
                string detailedMessage;
                Assert.True(handler.StopService(Service("/", "Basemap")));
                Assert.Equal("STOPPED", site.Service("/", "Basemap")["configuredState"]);
                Assert.True(handler.StartService(Service("Reviewer", "WithSoe"), out detailedMessage));
                Assert.Null(detailedMessage);
                Assert.Equal("STARTED", site.Service("Reviewer", "WithSoe")["configuredState"]);
                // Basemap was stopped at the start of this test, so STARTED here shows that
                // RestartService ended with a start.
                handler.RestartService(Service("/", "Basemap"));
                Assert.Equal("STARTED", site.Service("/", "Basemap")["configuredState"]);

                Assert.False(handler.StartService(Service("Reviewer", "Missing"), out detailedMessage));
                // The handler asks for the operation as "Start", capitalised, and detailedMessage
                // carries the server's error text for a service that does not exist.
                Assert.Contains("Not found: services/Reviewer/Missing.MapServer/Start", detailedMessage);
                Assert.False(handler.StopService(Service("Reviewer", "Missing")));
            }
        }

        [Fact]
        public void GetServiceMsdFilePathAnswersTheFullPath()
        {
            using (var site = new Site(SiteJson))
            {
                var handler = SignIn(site);
                Assert.Equal(Path.Combine(site.Folder, "Basemap.msd"), handler.GetServiceMsdFilePath(Service("/", "Basemap")));
            }
        }

        [Fact]
        public void UploadsRegistersAndUpdatesExtensions()
        {
            using (var site = new Site(SiteJson))
            {
                var handler = SignIn(site);
                var upload = handler.UploadFile(WriteFile(site, "ESRI.ReviewerServer.soe", "DRSSoe\n"));
                Assert.Equal("ESRI.ReviewerServer.soe", upload.Item.itemName);
                // pathOnServer is a path the test can read, because the server stores uploads
                // under the site folder; this checks the upload carried the content unchanged.
                Assert.Equal("DRSSoe\n", File.ReadAllText(upload.Item.pathOnServer));

                // The site starts with no extensions registered, so this is false until the upload
                // is registered.
                Assert.False(handler.IsReviewerSOERegistered());
                Assert.Contains("success", handler.RegisterExtension(upload.Item.itemID));
                Assert.True(handler.IsReviewerSOERegistered());
                // Registration is keyed by the uploaded file's name, so registering the same item
                // twice is refused.
                Assert.Contains("already registered", handler.RegisterExtension(upload.Item.itemID));

                // The new upload has the same file name, so an update replaces the extension types
                // registered under it, and the site file then holds OtherSoe.
                var update = handler.UploadFile(WriteFile(site, "ESRI.ReviewerServer.soe", "DRSSoe\nOtherSoe\n"));
                Assert.Contains("success", handler.UpdateExtension(update.Item.itemID));
                Assert.Contains("OtherSoe", File.ReadAllText(site.File));

                var other = handler.UploadFile(WriteFile(site, "Other.soe", "OtherSoe"));
                // Other.soe was uploaded but never registered, so there is nothing under that name
                // to update.
                Assert.Contains("No extension registered to update", handler.UpdateExtension(other.Item.itemID));
                Assert.Contains("Unknown item", handler.RegisterExtension("nothing"));

                // An upload that the server answers with an HTTP error throws that error.
                site.Dispose();
                var otherServer = new HttpListener();
                otherServer.Prefixes.Add(site.Url.Replace("/arcgis/admin", "/other/"));
                otherServer.Start();
                Assert.Throws<WebException>(() => handler.UploadFile(WriteFile(site, "Other.soe", "OtherSoe")));
                otherServer.Close();
            }
        }

        [Fact]
        public void SetSOEPropertyReachesTheStoredConfiguration()
        {
            using (var site = new Site(SiteJson))
            {
                var handler = SignIn(site);
                // The uploaded file's one line, DRSSoe, is the extension type that
                // IsReviewerSOERegistered looks for.
                handler.RegisterExtension(handler.UploadFile(WriteFile(site, "ESRI.ReviewerServer.soe", "DRSSoe")).Item.itemID);
                Assert.True(handler.IsReviewerSOERegistered());

                foreach (var name in new[] { "WithSoe", "WithoutSoe" })
                {
                    // Both services end with exactly one DRSSoe entry: Single proves no second
                    // entry was added to WithSoe, and that one was added to WithoutSoe's empty
                    // list.
                    Assert.Equal("Set SOE property status: success", handler.SetSOEProperty(Service("Reviewer", name), "DRSWorkspace", "C:\\new.sde"));
                    var extension = ((ArrayList)site.Service("Reviewer", name)["extensions"]).Cast<Dictionary<string, object>>().Single();
                    Assert.Equal("DRSSoe", extension["typeName"]);
                    // The stored value is the bool true, although the site began with the string
                    // 'false'.
                    Assert.Equal(true, extension["enabled"]);
                    Assert.Equal("C:\\new.sde", ((Dictionary<string, object>)extension["properties"])["DRSWorkspace"]);
                }
                // A null extensions list gives this message rather than an exception.
                Assert.Equal("The DRS extension was not found for the service.", handler.SetSOEProperty(Service("Reviewer", "NoExtensions"), "DRSWorkspace", "x"));
            }
        }

        [Fact]
        public void PublishNewServiceUploadsTheServiceDefinition()
        {
            using (var site = new Site(SiteJson))
            {
                SignIn(site).PublishNewService("Reviewer");
                // Publishing stores exactly one upload, named reviewer.sd.
                var item = ((ArrayList)site.Read()["items"]).Cast<Dictionary<string, object>>().Single();
                Assert.Equal("reviewer.sd", item["itemName"]);
                var assembly = typeof(AGSAdminRestServiceHandler).Assembly;
                var resource = new MemoryStream();
                // The stored bytes must equal the embedded reviewer.sd resource, so the binary
                // file passes through the multipart upload unchanged.
                assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(name => name.EndsWith("reviewer.sd"))).CopyTo(resource);
                Assert.Equal(resource.ToArray(), File.ReadAllBytes((string)item["pathOnServer"]));
            }
        }
    }
}
