/*
 * Drives the web application operations of the update service and then reads the files that the
 * service wrote: the unpacked install folder, its web.config and applicationHost.config. Each
 * package is first uploaded as a zip built by ServiceFixture.Zip, then installed or updated by the
 * same file name and version. Every test that writes files uses a fresh GUID folder under the temp
 * path. The search tests read autocomplete items from the collection body. The rule tests cover a
 * missing site name and call AppConfigHelper.SetEndPoint in-process on a copy of the TestData
 * web.config.
 */
namespace IM.Tests
{
    using CYNOVIK.Service.UpdateService.Helpers;
    using Ionic.Zip;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Xml.Linq;
    using VALRITO.Models.Update;
    using VALRITO.Models.Update.AppSettings;
    using VALRITO.Models.Update.IISAdministration;
    using VALRITO.Models.Update.Types;
    using Xunit;
    using EndPoint = VALRITO.Models.Update.AppSettings.EndPoint;

    /// <summary>
    /// The web application operations of the update service, against the IIS stand-in's
    /// applicationHost.config (TestData/WebApplication) placed where the running service reads it.
    /// </summary>
    [Collection("Service")]
    public class WebApplicationTests
    {
        #region Variables

        /// <summary>
        /// Upload and the install and update requests must use this same version, or the service
        /// does not find the uploaded package.
        /// </summary>
        private static readonly Version PackageVersion = new Version(1, 0, 0, 6);
        private static readonly string TestData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "WebApplication");
        /// <summary>
        /// Static, because xUnit builds a new instance for each test. Copying per instance would
        /// reset applicationHost.config to the TestData file before every test, dropping what
        /// earlier tests added.
        /// </summary>
        private static bool _configurationPlaced;

        private readonly ServiceFixture _fixture;
        private readonly string _applicationHostPath;

        #endregion

        #region Constructor

        public WebApplicationTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            // IIS_APPLICATIONHOST_CONFIG overrides the path, and by default the file sits in the
            // host's folder. The override must name the file that the service really reads, or the
            // assertions check a file the service never changed.
            _applicationHostPath = Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG") ?? Path.Combine(fixture.ServiceFolder, "applicationHost.config");
            if (!_configurationPlaced)
            {
                // Overwrites whatever an earlier run left, so each run starts from the TestData
                // sites, pools and virtual directories.
                File.Copy(Path.Combine(TestData, "applicationHost.config"), _applicationHostPath, true);
                _configurationPlaced = true;
            }
        }

        #endregion

        #region Jobs

        [Fact]
        public void IISTestConnection_AnswersTrueForThisMachine()
        {
            // The connection test needs only a server name, and localhost is the machine the host
            // runs on.
            ApiResult result = _fixture.Post("IISTestConnection", new WebApplication { Server = "localhost" });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.True(result.Data<bool>());
        }

        [Fact]
        public void WebApplicationSearchSite_ListsTheSitesStartingWithTheTypedName()
        {
            ApiResult result = _fixture.Post("WebApplicationSearchSite", new WebApplication { Server = "localhost", WebSite = new WebSite { Name = "De" } });

            List<AutocompleteInformation> sites = Suggestions(result);
            // The typed "De" must match exactly one site. Its Description includes the binding in
            // the form *:80:(http).
            Assert.Equal(new[] { "Default Web Site" }, sites.Select(site => site.Value));
            Assert.Contains("*:80:(http)", sites[0].Description);

            // The sites just listed are those of this machine, not of a server that cannot be reached.
            Assert.Equal(HttpStatusCode.InternalServerError, _fixture.Post("WebApplicationSearchSite", new WebApplication { Server = "no-such-host.invalid", WebSite = new WebSite { Name = "De" } }).Status);
        }

        [Fact]
        public void WebApplicationSearchVirtualPath_ListsTheVirtualDirectoriesStartingWithTheTypedPath()
        {
            ApiResult result = _fixture.Post("WebApplicationSearchVirtualPath", new WebApplication { Server = "localhost", WebSite = new WebSite { Name = "Default Web Site" }, VirtualPath = "/Ap" });

            // "/Ap" is looked up under Default Web Site and must match only /Apps, the virtual
            // path that the install and GetUrl tests also use.
            Assert.Equal(new[] { "/Apps" }, Suggestions(result).Select(directory => directory.Value));
        }

        [Fact]
        public void WebApplicationSearchApplicationPool_ListsThePoolsStartingWithTheTypedNameIgnoringCase()
        {
            ApiResult result = _fixture.Post("WebApplicationSearchApplicationPool", new WebApplication { Server = "localhost", ApplicationPool = new ApplicationPool { Name = "de" } });

            List<AutocompleteInformation> pools = Suggestions(result);
            // Lower-case "de" matches DefaultAppPool and DemoPool, so case is ignored. The order
            // is checked as given, and the second pool's Description reports it as Stopped.
            Assert.Equal(new[] { "DefaultAppPool", "DemoPool" }, pools.Select(pool => pool.Value));
            Assert.Contains("Stopped", pools[1].Description);
            // An unknown host gives a 500, so the pools above came from this machine and not from
            // whatever server was named.
            Assert.Equal(HttpStatusCode.InternalServerError, _fixture.Post("WebApplicationSearchApplicationPool", new WebApplication { Server = "no-such-host.invalid", ApplicationPool = new ApplicationPool { Name = "de" } }).Status);
        }

        [Fact]
        public void WebApplicationInstall_UnpacksWritesTheConfigAndCreatesTheApplicationAndPool()
        {
            // A fresh folder, so every file checked below can only have come from this install.
            string installPath = NewInstallPath();
            // The package must be uploaded first, under the file name and PackageVersion that the
            // install request names.
            Upload("install.zip", "first build");
            var application = new WebApplication
            {
                Server = "localhost",
                Version = PackageVersion,
                Filename = "install.zip",
                Path = installPath,
                Folder = "ShopWeb",
                WebSite = new WebSite { Name = "Default Web Site" },
                VirtualPath = "/Apps",
                ApplicationPool = new ApplicationPool { Name = "ShopPool" },
                WebConfig = new AppConfig
                {
                    Filename = "web.config",
                    ConnectionStrings = new List<ConnectionString> { new ConnectionString { Action = SettingsAction.CreateOrUpdate, Name = "ShopDb", Value = "Server=db;Database=Shop" } },
                    AppSettings = new List<Add> { new Add { Action = SettingsAction.CreateOrUpdate, Key = "Theme", Value = "Blue" } },
                    EndPoints = new List<EndPoint> { new EndPoint { Action = SettingsAction.CreateOrUpdate, Name = "Orders", Address = "http://new/orders" } },
                    Identity = new Identity { Action = SettingsAction.CreateOrUpdate, WindowsAuthentication = true, AnonymousAuthentication = false, Impersonate = false }
                }
            };

            // The service unpacks install.zip into Path/Folder, applies the WebConfig settings to
            // Folder/web.config, and adds the application and the pool to applicationHost.config.
            // Each assertion below reads one of these results.
            ApiResult result = _fixture.Post("WebApplicationInstall", application);

            Assert.Equal(HttpStatusCode.OK, result.Status);
            // The zip's ShopWeb/ prefix matches Folder, so the entry ShopWeb/bin/Shop.dll lands at
            // installPath/ShopWeb/bin/Shop.dll holding the uploaded text.
            Assert.Equal("first build", File.ReadAllText(Path.Combine(installPath, "ShopWeb", "bin", "Shop.dll")));
            XDocument webConfig = XDocument.Load(Path.Combine(installPath, "ShopWeb", "web.config"));
            Assert.Equal("Server=db;Database=Shop", webConfig.Descendants("add").Single(add => (string)add.Attribute("name") == "ShopDb").Attribute("connectionString").Value);
            Assert.Equal("Blue", AppSettingValue(webConfig, "Theme"));
            Assert.Equal("http://new/orders", webConfig.Descendants("endpoint").Single(endpoint => (string)endpoint.Attribute("name") == "Orders").Attribute("address").Value);
            // Impersonate goes into web.config, while the two authentication switches go into
            // applicationHost.config and are checked further down.
            Assert.Equal("false", webConfig.Descendants("identity").Single().Attribute("impersonate").Value);

            XDocument applicationHost = XDocument.Load(_applicationHostPath);
            // The application path joins VirtualPath and Folder: /Apps plus ShopWeb gives
            // /Apps/ShopWeb under the named site.
            XElement created = applicationHost.Descendants("site").Single(site => (string)site.Attribute("name") == "Default Web Site")
                .Elements("application").Single(app => (string)app.Attribute("path") == "/Apps/ShopWeb");
            Assert.Equal("ShopPool", created.Attribute("applicationPool").Value);
            Assert.Equal(Path.Combine(installPath, "ShopWeb"), created.Element("virtualDirectory").Attribute("physicalPath").Value);
            Assert.Contains(applicationHost.Descendants("applicationPools").Elements("add"), pool => (string)pool.Attribute("name") == "ShopPool");
            // Authentication is kept in a location element whose path is the site name followed by
            // the application path, here Default Web Site/Apps/ShopWeb.
            XElement location = applicationHost.Root.Elements("location").Single(element => (string)element.Attribute("path") == "Default Web Site/Apps/ShopWeb");
            Assert.Equal("true", location.Descendants("windowsAuthentication").Single().Attribute("enabled").Value);
            Assert.Equal("false", location.Descendants("anonymousAuthentication").Single().Attribute("enabled").Value);
        }

        [Fact]
        public void WebApplicationUpdate_BacksUpReplacesTheFilesAndKeepsTheConfigValues()
        {
            string installPath = NewInstallPath();
            // Builds an installed application by hand, without the service, holding the first
            // build.
            Directory.CreateDirectory(Path.Combine(installPath, "ShopWeb", "bin"));
            File.WriteAllText(Path.Combine(installPath, "ShopWeb", "bin", "Shop.dll"), "first build");
            // Every quoted value "Default" in the TestData web.config becomes "Blue", Theme
            // included. The test can then tell whether the update keeps the installed value or
            // takes the package's Default.
            File.WriteAllText(Path.Combine(installPath, "ShopWeb", "web.config"), File.ReadAllText(Path.Combine(TestData, "web.config")).Replace("\"Default\"", "\"Blue\""));
            Upload("update.zip", "second build");

            // WebConfig names only the file and carries no settings, so whatever Theme holds
            // afterwards comes from the files and not from the request.
            ApiResult result = _fixture.Post("WebApplicationUpdate", new WebApplication { Server = "localhost", Version = PackageVersion, Filename = "update.zip", Path = installPath, Folder = "ShopWeb", WebConfig = new AppConfig { Filename = "web.config" } });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            // The answer is the file name of the backup zip, which starts with "backup ". The zip
            // is read from the backup folder inside the host's folder.
            string backupName = result.Data<string>();
            Assert.StartsWith("backup ", backupName);
            using (ZipFile backup = ZipFile.Read(Path.Combine(_fixture.ServiceFolder, "backup", backupName)))
            {
                // Entry names are relative to the application folder, so the old dll appears as
                // bin/Shop.dll.
                Assert.Contains(backup.Entries, entry => entry.FileName == "bin/Shop.dll");
            }

            Assert.Equal("second build", File.ReadAllText(Path.Combine(installPath, "ShopWeb", "bin", "Shop.dll")));
            // Blue survives although the package holds Default, so the installed web.config values
            // win over the package's.
            Assert.Equal("Blue", AppSettingValue(XDocument.Load(Path.Combine(installPath, "ShopWeb", "web.config")), "Theme"));
            // No app_offline.htm may remain in the application folder once the update has
            // finished.
            Assert.False(File.Exists(Path.Combine(installPath, "ShopWeb", "app_offline.htm")));
        }

        [Fact]
        public void WebApplicationGetUrl_AnswersTheUrlFromTheSiteBindingWithTheRequestHost()
        {
            ApiResult result = _fixture.Post("WebApplicationGetUrl", new WebApplication { Server = "localhost", WebSite = new WebSite { Name = "Default Web Site" }, VirtualPath = "/Apps", Folder = "ShopWeb" });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.Equal(string.Format("http://{0}/Apps/ShopWeb/", new Uri(_fixture.BaseAddress).Host), result.Data<string>());
        }

        #endregion

        #region Rules

        [Theory]
        [InlineData("WebApplicationSearchSite")]
        [InlineData("WebApplicationGetUrl")]
        public void WebSiteOperations_WithoutWebSiteName_AnswerBadRequest(string operation)
        {
            // Both operations need WebSite.Name, so an empty WebSite must answer 400 instead of a
            // search or a URL.
            ApiResult result = _fixture.Post(operation, new WebApplication { Server = "localhost", WebSite = new WebSite() });

            Assert.Equal(HttpStatusCode.BadRequest, result.Status);
        }

        [Fact]
        public void SetEndPoint_RemoveDropsOnlyTheEndpointOfThatName_AndSetOfAMissingNameThrows()
        {
            string configPath = Path.Combine(NewInstallPath(), "web.config");
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            File.Copy(Path.Combine(TestData, "web.config"), configPath);

            // Called in-process, not over HTTP. Remove takes the endpoint named Orders out of the
            // copied file.
            AppConfigHelper.SetEndPoint(configPath, new EndPoint { Action = SettingsAction.Remove, Name = "Orders" });

            // Only Stock is left, so Remove matched by name and kept the other endpoint.
            Assert.Equal(new[] { "Stock" }, XDocument.Load(configPath).Descendants("endpoint").Select(endpoint => (string)endpoint.Attribute("name")));
            // CreateOrUpdate for the now missing Orders throws instead of adding it. Assert.Throws
            // requires exactly System.Exception, not a subtype.
            Assert.Throws<Exception>(() => AppConfigHelper.SetEndPoint(configPath, new EndPoint { Action = SettingsAction.CreateOrUpdate, Name = "Orders", Address = "http://new/orders" }));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Uploads a package holding ShopWeb/web.config (Theme "Default") and ShopWeb/bin/Shop.dll.
        /// </summary>
        private void Upload(string filename, string dllText)
        {
            // Zip takes pairs of name and text. The TestData web.config goes in unchanged, and the
            // dll entry holds dllText, so reading Shop.dll later shows which build was installed.
            byte[] content = ServiceFixture.Zip("ShopWeb/web.config", File.ReadAllText(Path.Combine(TestData, "web.config")), "ShopWeb/bin/Shop.dll", dllText);

            // The zip travels as Base64 in the File field. Version and Filename are what the later
            // install and update calls refer to.
            ApiResult result = _fixture.Post("Upload", new VALRITO.Models.Update.Upload.ZipFile { Version = PackageVersion, Filename = filename, File = Convert.ToBase64String(content) });
            Assert.Equal(HttpStatusCode.OK, result.Status);
        }

        private static string NewInstallPath()
        {
            // The "N" format gives 32 hex digits without dashes, so every call returns a new
            // folder under a shared parent.
            return Path.Combine(Path.GetTempPath(), "im-webapplication-tests", Guid.NewGuid().ToString("N"));
        }

        private static List<AutocompleteInformation> Suggestions(ApiResult result)
        {
            Assert.Equal(HttpStatusCode.OK, result.Status);
            // The status is checked first, so a failed call fails here. After JSON reading, each
            // item's Data is a JToken, which is cast and then converted to
            // AutocompleteInformation.
            return result.Body.Collection.Items.Select(item => ((JToken)item.Data).ToObject<AutocompleteInformation>()).ToList();
        }

        private static string AppSettingValue(XDocument config, string key)
        {
            // Single throws when the key is missing or appears twice, so a duplicated appSetting
            // also fails the test.
            return config.Descendants("appSettings").Elements("add").Single(add => (string)add.Attribute("key") == key).Attribute("value").Value;
        }

        #endregion
    }
}
