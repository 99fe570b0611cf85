/*
 * Tests the web client over HTTP with an HttpClient. Before each test it rewrites the client's
 * app.im.json, so that its one customer points at the fixture's update service. The IMConfig
 * dacpac is published lazily, once per run, and every constructor checks that this publish
 * succeeded. The Versions helper rebuilds the uploaded versions folder that the pages read from.
 * The page tests fetch HTML, and where a form is saved, PostForm rebuilds the posted fields from
 * the page's input tags. The Web API tests call api/UpdateService with the service address as a
 * query value and compare the answer with what the service itself returns.
 */
namespace IM.Tests
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Text.RegularExpressions;
    using VALRITO.Models.Generic.Api.Collection_Json;
    using VALRITO.Models.Generic.Artifacts;
    using VALRITO.Models.Generic.File;
    using VALRITO.Models.Update;
    using VALRITO.Models.Update.IM.Config;
    using VALRITO.Models.Update.Types;
    using Xunit;

    /// <summary>
    /// The web client (004) served by fastcgi-mono-server4 behind nginx (README), called over HTTP
    /// at IM_WEBCLIENT_ADDRESS (default http://127.0.0.1:8090/). Its app.im.json names one customer
    /// whose installation is the update service of the fixture, with an IMConfig database that the
    /// SqlPackage stand-in publishes from TestData/IMConfig.dacpac, and a second installation whose
    /// database does not exist.
    /// </summary>
    [Collection("Service")]
    public class WebClientTests
    {
        #region Setup

        private const string CustomerName = "WebClientTests";
        private const string EnvironmentName = "Test";
        private const string MissingEnvironmentName = "Missing";
        /// <summary>
        /// PublishDatabase creates this database. The Missing installation uses this name plus
        /// "Missing", which is never created.
        /// </summary>
        private const string DatabaseName = "IMConfigWebClient";

        private static readonly string WebClientFolder = System.Environment.GetEnvironmentVariable("IM_WEBCLIENT_FOLDER") ?? Path.Combine(ServiceFixture.Root, "IMUpdate.UpdateClient");
        private static readonly string WebClientAddress = System.Environment.GetEnvironmentVariable("IM_WEBCLIENT_ADDRESS") ?? "http://127.0.0.1:8090/";
        /// <summary>
        /// Lazy runs the publish once per test run, even though xUnit builds a new instance for
        /// every test. Its value is the exit code of the publishing process.
        /// </summary>
        private static readonly Lazy<int> PublishedDatabase = new Lazy<int>(PublishDatabase);

        private readonly ServiceFixture _fixture;
        /// <summary>
        /// Redirects are not followed, so a test can see the 302 and its Location header. The
        /// three-minute timeout bounds each call.
        /// </summary>
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };

        public WebClientTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            // Every test fails here if the dacpac publish exited with a non-zero code.
            Assert.Equal(0, PublishedDatabase.Value);

            // Two installations of one customer: Test, which uses the published database, and
            // Missing, whose database does not exist. Both use the fixture's service address.
            var settings = new
            {
                Version = "2.0",
                Customers = new[] { new { Name = CustomerName, ShortName = "WCT", Installations = new[] { new { Environment = EnvironmentName, DatabaseInstallation = new { ServiceAddress = fixture.BaseAddress, Database = Database } }, new { Environment = MissingEnvironmentName, DatabaseInstallation = new { ServiceAddress = fixture.BaseAddress, Database = new Database { Server = "localhost", Name = DatabaseName + "Missing" } } } } } },
                ActiveDirectoryUsers = new object[0],
                ActiveDirectoryGroups = new object[0]
            };
            // App_Data may not exist in a fresh client folder, and CreateDirectory does nothing
            // when it already does.
            Directory.CreateDirectory(Path.Combine(WebClientFolder, "App_Data"));
            File.WriteAllText(Path.Combine(WebClientFolder, "App_Data", "app.im.json"), JsonConvert.SerializeObject(settings));
        }

        private static Database Database
        {
            // Returns a new object on each read, so a test that changes its copy cannot affect
            // another test.
            get { return new Database { Server = "localhost", Name = DatabaseName }; }
        }

        private static string Query
        {
            // The query that selects the customer and its Test installation on the environment
            // pages.
            get { return "CustomerName=" + CustomerName + "&Environment=" + EnvironmentName; }
        }

        private static int PublishDatabase()
        {
            string sqlPackage = Path.Combine(ServiceFixture.Root, "stubs", "SqlPackage", "bin", "Debug", "net48", "SqlPackage.exe");
            string dacPac = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "IMConfig.dacpac");
            // The SqlPackage build under stubs runs through mono. The paths are quoted because
            // they may contain spaces.
            using (var process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" /Action:Publish /TargetServerName:localhost /TargetDatabaseName:{1} \"/SourceFile:{2}\"", sqlPackage, DatabaseName, dacPac)) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Empties the uploaded versions folder and creates the given version folders.
        /// </summary>
        private static string[] Versions(params string[] versions)
        {
            // The folder is deleted with its contents, so each test sees only the versions it
            // names. Versions() with no arguments leaves the folder absent.
            string folder = Path.Combine(WebClientFolder, "App_Data", "versions");
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            // Returns the full path of each created folder in the order given, so callers can
            // place package files in them.
            return versions.Select(version => Directory.CreateDirectory(Path.Combine(folder, version)).FullName).ToArray();
        }

        private HttpResponseMessage Get(string pathAndQuery)
        {
            // Blocks on the task with .Result. Redirects come back unchanged because the handler
            // does not follow them.
            return _client.GetAsync(WebClientAddress + pathAndQuery).Result;
        }

        private string Page(string pathAndQuery)
        {
            HttpResponseMessage response = Get(pathAndQuery);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Posts the form of the page, as a browser would, with the given fields changed.
        /// </summary>
        private string PostForm(string page, string action, params string[] changes)
        {
            var fields = new List<KeyValuePair<string, string>>();
            // Scans only self-closing tags of the form <input .../>. Inputs written any other way,
            // and selects and textareas, are not posted.
            foreach (Match input in Regex.Matches(page, "<input ([^>]*)/>"))
            {
                // Attribute values are HTML-decoded, so &amp; in a value is posted as &.
                var attributes = Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\"").Cast<Match>().ToDictionary(attribute => attribute.Groups[1].Value, attribute => WebUtility.HtmlDecode(attribute.Groups[2].Value));
                // Inputs without a name are skipped, and a checkbox is posted only when it is
                // checked, as a browser does.
                if (attributes.ContainsKey("name") && (!attributes.ContainsValue("checkbox") || attributes.ContainsKey("checked")))
                {
                    // A named input without a value attribute is posted as an empty string.
                    fields.Add(new KeyValuePair<string, string>(attributes["name"], attributes.ContainsKey("value") ? attributes["value"] : ""));
                }
            }

            foreach (string change in changes)
            {
                // Splits at the first = only, so a value may itself contain =. Each change first
                // removes every field of that name, so "Environment=Missing" replaces the page's
                // Environment field instead of adding a second one.
                string[] parts = change.Split(new[] { '=' }, 2);
                fields.RemoveAll(field => field.Key == parts[0]);
                fields.Add(new KeyValuePair<string, string>(parts[0], parts[1]));
            }

            // Posts to the given action, not to the form's own action attribute. A 200 is
            // required, so a redirect after the post fails the test.
            HttpResponseMessage response = _client.PostAsync(WebClientAddress + action, new FormUrlEncodedContent(fields)).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private HttpResponseMessage PostApi(string action, string address, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return _client.PostAsync(WebClientAddress + "api/UpdateService/" + action + "?address=" + Uri.EscapeDataString(address), content).Result;
        }

        private static T Data<T>(HttpResponseMessage response)
        {
            // The client answers with the same collection JSON as the service, so ToObject reads
            // the item's data as T.
            return JsonConvert.DeserializeObject<ApiCollection>(response.Content.ReadAsStringAsync().Result).ToObject<T>();
        }

        #endregion

        #region Pages

        [Fact]
        public void Index_ListsTheCustomersAndTheHighestUploadedVersion()
        {
            Versions("1.2.0.0", "1.10.0.0", "notaversion");

            string page = Page("");

            Assert.Contains("Highest version available: 1.10.0.0", page);
            Assert.Contains("<li>" + CustomerName, page);
            // The link is HTML-encoded in the page, so the & in the query appears as &amp;.
            Assert.Contains("/Environment/Details?" + Query.Replace("&", "&amp;"), page);
        }

        [Fact]
        public void Details_ShowsThePackageVersionsAndThatTheServiceIsAlive()
        {
            string folder = Versions("3.0.0.0")[0];
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "IMConfig.dacpac"), Path.Combine(folder, "IMConfig.dacpac"));
            File.WriteAllBytes(Path.Combine(folder, "IMLog.dacpac"), ServiceFixture.Zip("DacMetadata.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><DacType xmlns=\"http://schemas.microsoft.com/sqlserver/dac/Serialization/2012/02\"><Name>IMLog</Name><Version>1.1.0.0</Version></DacType>"));
            foreach (string zip in new[] { "logapi", "loggingservice", "monitoringservice", "webapi", "webclient" })
            {
                // Each zip holds version.txt with a trailing line break. The page must trim it,
                // because the cell holds exactly 3.0.1.0.
                File.WriteAllBytes(Path.Combine(folder, zip + ".zip"), ServiceFixture.Zip("version.txt", "3.0.1.0\r\n"));
            }

            string page = Page("Environment/Details?" + Query);

            Assert.Contains("Update service " + _fixture.BaseAddress + " is alive", page);
            Assert.Contains("<td>IMConfig</td><td>1.0.0.0</td>", page);
            Assert.Contains("<td>IMLog</td><td>1.1.0.0</td>", page);
            Assert.Contains("<td>WebClient</td><td>3.0.1.0</td>", page);
        }

        [Fact]
        public void Details_WithoutAnUploadedVersionRedirectsToTheUploadPageWithItsMessage()
        {
            // With no version folders there is nothing to show, so Details redirects.
            Versions();

            HttpResponseMessage response = Get("Environment/Details?" + Query);

            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // Location is a relative path carrying the message in its query. The leading slash is
            // trimmed before the page is fetched, because Page prefixes the client address, which
            // already ends in /.
            Assert.StartsWith("/Upload?message=", response.Headers.Location.OriginalString);
            Assert.Contains("upload the installation files", Page(response.Headers.Location.OriginalString.TrimStart('/')));
        }

        [Fact]
        public void SystemParameter_PostSavesAValueThatSystemParametersLists()
        {
            // A unique value each run, so the list check cannot pass on a value saved earlier.
            string value = "Customer " + Guid.NewGuid().ToString("N");
            // The form is fetched once and posted twice. Each post changes only the fields named,
            // and the second post also switches Environment to the installation without a
            // database.
            string form = Page("Environment/SystemParameter?Key=CustomerName&DataType=string&Description=Name&" + Query);

            string saved = PostForm(form, "Environment/SystemParameter", "SystemParameter.Value=" + value);

            Assert.Contains("Saved", saved);
            Assert.Contains("<td>" + value + "</td>", Page("Environment/SystemParameters?" + Query));

            // Where the save fails at the service, here for an installation without its database, the form keeps the value.
            string failed = PostForm(form, "Environment/SystemParameter", "Environment=" + MissingEnvironmentName, "SystemParameter.Value=" + value);
            Assert.Contains("Error could not save", failed);
            Assert.Contains("value=\"" + value + "\"", failed);
        }

        [Fact]
        public void BizTalkLogAgent_NewSourceHasTheBizTalkDefaultsAndIsSavedWithANewId()
        {
            // A random value id keeps repeated runs from colliding with sources already saved in
            // the same database.
            string valueId = new Random().Next(1000, 1000000000).ToString();
            string form = Page("Environment/BizTalkLogAgent?" + Query);
            // A new source form comes prefilled with the BizTalk name and the BizTalkMgmtDb
            // database.
            Assert.Contains("value=\"BizTalk Log Agent\"", form);
            Assert.Contains("value=\"BizTalkMgmtDb\"", form);

            string saved = PostForm(form, "Environment/BizTalkLogAgent", "LogAgentSource.LogAgentValueId=" + valueId, "LogAgentSource.Name=Source " + valueId);

            Assert.Contains("Saved", saved);
            // The new id is read from the LogAgentSourceId input of the returned form. An empty
            // group means that no id was assigned.
            string id = Regex.Match(saved, "name=\"LogAgentSource.LogAgentSourceId\" value=\"(\\d+)\"").Groups[1].Value;
            Assert.NotEqual("", id);
            Assert.Contains("value=\"Source " + valueId + "\"", Page("Environment/BizTalkLogAgent?LogAgentSourceId=" + id + "&" + Query));
            // The list page links each source by its id, followed by &amp; and the rest of the
            // query.
            Assert.Contains("LogAgentSourceId=" + id + "&amp;", Page("Environment/BizTalkLogAgents?" + Query));
        }

        [Fact]
        public void BizTalkLogAgent_ValueIdInUseOnAnotherSourceIsRefused()
        {
            string valueId = new Random().Next(1000, 1000000000).ToString();
            string form = Page("Environment/BizTalkLogAgent?" + Query);
            // The form is for a new source, so posting it again with the same value id tries to
            // create a second source that clashes with the first.
            Assert.Contains("Saved", PostForm(form, "Environment/BizTalkLogAgent", "LogAgentSource.LogAgentValueId=" + valueId));

            string refused = PostForm(form, "Environment/BizTalkLogAgent", "LogAgentSource.LogAgentValueId=" + valueId);

            Assert.Contains("The Log Agent Value Id in use on an other Log Agent", refused);
        }

        /// <summary>
        /// The update service fetches the diagnostics from the artifact that ProductArtifactsPath
        /// names; here a listener of this test answers as the Logging Service does, with its log
        /// compressed.
        /// </summary>
        [Fact]
        public void DiagnosticsDownload_DownloadsTheLogOfTheServiceThatProductArtifactsPathNames()
        {
            // Listening on port 0 lets the system pick a free port. The listener is stopped at
            // once so that HttpListener can take that port for the LoggingService address.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string address = "http://localhost:" + ((IPEndPoint)port.LocalEndpoint).Port + "/LoggingService/";
            port.Stop();
            byte[] log = Encoding.UTF8.GetBytes("Logging Service log " + Guid.NewGuid());

            using (var listener = new HttpListener())
            using (var compressed = new MemoryStream())
            {
                // leaveOpen true keeps the memory stream usable after the gzip stream is disposed,
                // which flushes the compressed bytes into it.
                using (var gzip = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gzip.Write(log, 0, log.Length);
                }

                listener.Prefixes.Add(address);
                listener.Start();
                // Answers only the first request, with a Transfer wrapped in the collection JSON.
                // A second request would get no answer.
                listener.GetContextAsync().ContinueWith(request =>
                {
                    var transfer = new Transfer { Name = "LoggingService.log", ContentType = "text/plain", Content = compressed.ToArray() };
                    byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ApiCollection { Collection = new Collection { Items = new List<Item> { new Item { Data = transfer } } } }));
                    request.Result.Response.ContentType = "application/json";
                    request.Result.Response.OutputStream.Write(answer, 0, answer.Length);
                    request.Result.Response.Close();
                });
                var artifacts = new List<Artifact> { new Artifact { Name = (ArtifactName)"LoggingService", Uri = address } };
                // Stores ProductArtifactsPath in the published database through the fixture's
                // service, as a JSON list of one artifact that points at the listener.
                Assert.Equal(HttpStatusCode.OK, _fixture.Post("SystemParametersSet", new SystemParameter { Key = "ProductArtifactsPath", Value = JsonConvert.SerializeObject(artifacts), DataType = "string", Description = "Artifacts", Database = Database }).Status);

                HttpResponseMessage response = Get("Environment/DiagnosticsDownload?artifactName=LoggingService&" + Query);

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("LoggingService.log", response.Content.Headers.ContentDisposition.FileName);
                // The bytes received equal the uncompressed log, so the compressed content was
                // decompressed along the way.
                Assert.Equal(log, response.Content.ReadAsByteArrayAsync().Result);
            }
        }

        #endregion

        #region Web API

        [Fact]
        public void IsAlive_IsTrueForTheServiceAndFalseForADeadAddress()
        {
            Assert.True(Data<bool>(Get("api/UpdateService/IsAlive?address=" + Uri.EscapeDataString(_fixture.BaseAddress))));
            Assert.False(Data<bool>(Get("api/UpdateService/IsAlive?address=" + Uri.EscapeDataString("http://127.0.0.1:1/"))));
        }

        [Fact]
        public void TestAccount_HandsOnTheServicesAnswerAndItsError()
        {
            var account = new Account { Name = @"IMTEST\imuser", Password = "ImPassword1" };
            // The valid account gives true, and the wrong password below gives a 500.
            Assert.True(Data<bool>(PostApi("TestAccount", _fixture.BaseAddress, account)));

            account.Password = "WrongPassword";
            HttpResponseMessage refused = PostApi("TestAccount", _fixture.BaseAddress, account);

            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            // The client passes the service's error body on unchanged: it equals the raw body of
            // the same call made straight to the service.
            Assert.Equal(_fixture.Post("TestAccount", account).Raw, refused.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DatabaseExists_HandsOnTheServicesAnswer()
        {
            // The database published during setup exists, so the client hands on true.
            Assert.True(Data<bool>(PostApi("DatabaseExists", _fixture.BaseAddress, Database)));
        }

        [Fact]
        public void ServiceStart_HandsOnTheServicesStatusAndMessage()
        {
            var service = new WindowsService { Server = "localhost", ServiceName = "WebClientTestsUnknown" };

            // Read as a JObject, because only the StatusOk and Message fields are checked.
            JObject status = Data<JObject>(PostApi("ServiceStart", _fixture.BaseAddress, service));

            Assert.False((bool)status["StatusOk"]);
            // An unknown service name gives StatusOk false and the service's message, passed on
            // word for word.
            Assert.Equal("Service 'WebClientTestsUnknown' on machine 'localhost' does not exist.", (string)status["Message"]);
        }

        #endregion
    }
}
