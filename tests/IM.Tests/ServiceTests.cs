/*
 * Exercises the running update service through the fixture shared by the "Service" collection, so
 * the tests reach the one host that the fixture started or found. Most tests call one operation by
 * name with the fixture's key, then check the status code and the body read from the collection
 * JSON. The ArtifactInformationGet and DiagnosticsDownloadGet tests pass the second copy's address
 * in an artifact, so the host calls another instance and not itself. The ServerPath test also
 * calls PathHelper in-process for names that have no existing folder above them.
 */
namespace IM.Tests
{
    using IM.Service.UpdateService.Helpers;
    using System.IO;
    using System.Net;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Models.Generic.Artifacts;
    using VALRITO.Models.Generic.File;
    using VALRITO.Models.Update;
    using Xunit;

    /// <summary>
    /// The update service's start, its key check and its base operations.
    /// </summary>
    [Collection("Service")]
    public class ServiceTests
    {
        /// <summary>
        /// xUnit hands the same fixture to every class in the collection, so the host is started at
        /// most once for all of them.
        /// </summary>
        private readonly ServiceFixture _fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void IsAlive_AnswersTrue()
        {
            ApiResult result = _fixture.Get("IsAlive");

            Assert.Equal(HttpStatusCode.OK, result.Status);
            // Data<bool> reads the collection body as the bool the operation answered, so a 200
            // carrying false still fails.
            Assert.True(result.Data<bool>());
        }

        [Fact]
        public void Information_AnswersTheServiceVersion()
        {
            Information information = _fixture.Get("Information").Data<Information>();

            Assert.Equal(ArtifactType.Service, information.Type);
            // The expected version is taken from the Core type's assembly as built for the tests,
            // so this passes only when the host runs that same build.
            Assert.Equal(typeof(IM.Service.UpdateService.Core).Assembly.GetName().Version.ToString(), information.Version);
        }

        [Fact]
        public void DiagnosticsDownload_AnswersTheCompressedLog()
        {
            Transfer transfer = _fixture.Get("DiagnosticsDownload").Data<Transfer>();

            Assert.Equal("im.diagnostic.log.json", transfer.Name);
            // The content arrives compressed, and Streams.Decompress restores the text. The start
            // message shows that the log is the host's own, written when it came up.
            string log = new StreamReader(Streams.Decompress(new MemoryStream(transfer.Content))).ReadToEnd();
            Assert.Contains("Web Service Host started OK!", log);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("11111111-1111-1111-1111-111111111111")]
        public void CallWithoutTheKey_AnswersUnauthorized(string apiKey)
        {
            // The POST carries a valid ServerPath, so the 401 can only come from the missing key
            // (null) or from a key that differs from the fixture's.
            Assert.Equal(HttpStatusCode.Unauthorized, _fixture.Call("GET", "IsAlive", null, apiKey).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, _fixture.Call("POST", "ServerPath", new ServerPath { Server = "localhost", Path = "/" }, apiKey).Status);
        }

        [Fact]
        public void ServerPath_ListsTheMatchingFolders()
        {
            // CreateDirectory does nothing for folders left by earlier runs. Only Alpha and
            // Albatross start with "Al", so Beta must not be suggested for the path root/Al.
            string root = Path.Combine(Path.GetTempPath(), "im-serverpath");
            Directory.CreateDirectory(Path.Combine(root, "Alpha"));
            Directory.CreateDirectory(Path.Combine(root, "Albatross"));
            Directory.CreateDirectory(Path.Combine(root, "Beta"));

            ApiResult result = _fixture.Post("ServerPath", new ServerPath { Server = "localhost", Path = Path.Combine(root, "Al") });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            // Each item's Data is a JSON object whose Value field holds a full folder path. The
            // list is sorted because the order of the answer is not checked.
            var values = result.Body.Collection.Items.ConvertAll(i => Newtonsoft.Json.Linq.JObject.FromObject(i.Data)["Value"].ToString());
            values.Sort();
            Assert.Equal(new[] { Path.Combine(root, "Albatross"), Path.Combine(root, "Alpha") }, values);

            // A name with no existing folder above it has no suggestions.
            Assert.Empty(PathHelper.GetDirectories(new ServerPath { Server = "localhost", Path = "" }));
            // A relative name with no separator also gives an empty list, not an exception.
            Assert.Empty(PathHelper.GetDirectories(new ServerPath { Server = "localhost", Path = "NoSuchFolder" }));
        }

        [Fact]
        public void ServerPath_WithoutServer_AnswersBadRequest()
        {
            ApiResult result = _fixture.Post("ServerPath", new ServerPath { Server = "", Path = "/" });

            Assert.Equal(HttpStatusCode.BadRequest, result.Status);
            // The message is compared word for word, so changing the service's wording breaks this
            // test.
            Assert.Equal("The required parameters must be set!", result.Body.Collection.Error.Message);
        }

        [Fact]
        public void ArtifactInformationGet_AnswersTheInformationOfAnotherService()
        {
            // The Uri packs the address and the key as URI=...;X-ApiKey=.... OtherServiceAddress
            // starts the second copy on first use, because the host cannot answer a call that it
            // makes to itself.
            var artifact = new Artifact { Name = (ArtifactName)"UpdateService", Uri = string.Format("URI={0};X-ApiKey={1}", _fixture.OtherServiceAddress(), ServiceFixture.ApiKey) };

            Information information = _fixture.Post("ArtifactInformationGet", artifact).Data<Information>();

            Assert.Equal(ArtifactType.Service, information.Type);
            // The second copy runs the host's files with only the port changed, so it reports the
            // same service name.
            Assert.Equal("IM Update Service", information.Properties["Service name"]);
        }

        [Fact]
        public void DiagnosticsDownloadGet_AnswersTheLogOfAnotherService()
        {
            var artifact = new Artifact { Name = (ArtifactName)"UpdateService", Uri = string.Format("URI={0};X-ApiKey={1}", _fixture.OtherServiceAddress(), ServiceFixture.ApiKey) };

            Transfer transfer = _fixture.Post("DiagnosticsDownloadGet", artifact).Data<Transfer>();

            Assert.Equal("im.diagnostic.log.json", transfer.Name);
            // Only the name and non-empty content are checked, not the log text.
            Assert.NotEmpty(transfer.Content);
        }

        [Fact]
        public void ArtifactInformationGet_OfAServiceWithAnotherKey_AnswersTheError()
        {
            var artifact = new Artifact { Name = (ArtifactName)"UpdateService", Uri = string.Format("URI={0};X-ApiKey=wrong", _fixture.OtherServiceAddress()) };

            ApiResult result = _fixture.Post("ArtifactInformationGet", artifact);

            // The other copy refuses the key "wrong", and the calling service reports that failure
            // as a 500, not as a 401.
            Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
        }
    }
}
