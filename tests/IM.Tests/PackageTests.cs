/*
 * Uploads packages and deploys a DAC package into a database on localhost. Tests upload a dacpac
 * through DatabaseUpload, then post DatabaseCreate or put DatabaseUpdate naming the uploaded file
 * and its version, and check the outcome through DatabaseExists and the system-parameter
 * operations. The constructor makes sure the server has a linked server named localhost, and
 * Dispose deletes the one database named by _name, ignoring failure. DacPac rewrites the version
 * inside the test package, so one file on disk serves every version. Two tests check how the
 * deploy tool is run and located: one calls DatabaseHelper directly, the other uses a GET.
 */
namespace IM.Tests
{
    using IM.Libraries.Utils;
    using IM.Service.UpdateService.Helpers;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using VALRITO.Models.Update.IM.Config;
    using VALRITO.Models.Update.Types;
    using VALRITO.Models.Update.Upload;
    using Xunit;
    using UploadZipFile = VALRITO.Models.Update.Upload.ZipFile;

    /// <summary>
    /// Uploading and deploying packages, with the SQL Server stand-in on localhost and the SqlPackage.exe
    /// stand-in installed in "$ProgramFiles/Microsoft SQL Server/150/DAC/bin" (see the README).
    /// TestData/IMConfig.dacpac holds DAC IMConfig version 1.0.0.0 with the IMConfig tables.
    /// </summary>
    [Collection("Service")]
    public class PackageTests : IDisposable
    {
        #region Setup

        /// <summary>
        /// Version1 matches the version already inside TestData/IMConfig.dacpac. Version2 is
        /// higher, for the update tests.
        /// </summary>
        private static readonly Version Version1 = new Version(1, 0, 0, 0);
        private static readonly Version Version2 = new Version(2, 0, 0, 0);

        private readonly ServiceFixture _fixture;
        /// <summary>
        /// One database name per test instance, also used as the name of the uploaded files.
        /// </summary>
        private readonly string _name = "ImTestPackage" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public PackageTests(ServiceFixture fixture)
        {
            _fixture = fixture;

            // DatabaseCreate and DatabaseUpdate need the linked server "localhost".
            var master = new Database { Server = "localhost", Name = "master" };
            // Adds the linked server only when it is missing, because adding it a second time
            // answers InternalServerError.
            if (_fixture.Post("DatabaseCheckRequirements", master).Status == HttpStatusCode.NotFound)
            {
                _fixture.Post("DatabaseSetLinkedServerLocalhost", master);
            }
        }

        public void Dispose()
        {
            try
            {
                // Deletes this instance's database. Any exception is swallowed, because many tests
                // never create it.
                IMDatabase.Delete(_name, "localhost");
            }
            catch
            {
            }
        }

        /// <summary>
        /// TestData/IMConfig.dacpac, with the given version written into its DacMetadata.xml.
        /// </summary>
        private static byte[] DacPac(Version version)
        {
            // Reads the package from the test output folder and returns a changed copy as bytes.
            // Only the saved stream is kept, so the file on disk stays as it is.
            using (var zip = Ionic.Zip.ZipFile.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "IMConfig.dacpac")))
            using (var metadata = new MemoryStream())
            using (var stream = new MemoryStream())
            {
                zip["DacMetadata.xml"].Extract(metadata);
                // Rewinds after extracting; otherwise XDocument.Load would start reading at the
                // end of the stream.
                metadata.Position = 0;
                var document = XDocument.Load(metadata);
                document.Root.Element(document.Root.Name.Namespace + "Version").Value = version.ToString();
                zip.UpdateEntry("DacMetadata.xml", document.ToString());
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        private ApiResult UploadDacPac(Version version, string filename, byte[] content)
        {
            // The package bytes travel base64-encoded in the File field.
            return _fixture.Post("DatabaseUpload", new DacPacFile { Version = version, Filename = filename, File = Convert.ToBase64String(content) });
        }

        private Database NewDatabase(Version version, string filename)
        {
            return new Database { Server = "localhost", Name = _name, Version = version, Filename = filename };
        }

        private bool DatabaseExists()
        {
            return _fixture.Post("DatabaseExists", NewDatabase(Version1, null)).Data<bool>();
        }

        private string UploadedFile(Version version, string filename)
        {
            return Path.Combine(_fixture.ServiceFolder, "upload", version.ToString(), filename);
        }

        #endregion

        #region Upload

        [Fact]
        public void Upload_WritesTheZipIntoTheUploadFolderOfItsVersion()
        {
            byte[] content = ServiceFixture.Zip("version.txt", "3.1.0.0");

            var result = _fixture.Post("Upload", new UploadZipFile { Version = new Version(3, 1, 0, 0), Filename = _name + ".zip", File = Convert.ToBase64String(content) });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            // The bytes must match exactly, so the service writes the decoded upload unchanged.
            Assert.Equal(content, File.ReadAllBytes(UploadedFile(new Version(3, 1, 0, 0), _name + ".zip")));
        }

        [Fact]
        public void DatabaseUpload_WritesTheDacpacIntoTheUploadFolderOfItsVersion()
        {
            var content = DacPac(Version2);

            var result = UploadDacPac(Version2, _name + ".dacpac", content);

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.Equal(content, File.ReadAllBytes(UploadedFile(Version2, _name + ".dacpac")));
        }

        [Theory]
        [InlineData("Upload")]
        [InlineData("DatabaseUpload")]
        public void Upload_WithAFilenameOutsideTheUploadFolder_AnswersBadRequest(string operation)
        {
            // A relative name that climbs out of the version folder.
            var filename = "../" + _name + ".zip";
            var file = Convert.ToBase64String(Encoding.UTF8.GetBytes("outside"));
            var body = operation == "Upload"
                ? (object)new UploadZipFile { Version = Version1, Filename = filename, File = file }
                : new DacPacFile { Version = Version1, Filename = filename, File = file };

            var result = _fixture.Post(operation, body);

            Assert.Equal(HttpStatusCode.BadRequest, result.Status);
            Assert.False(File.Exists(Path.Combine(_fixture.ServiceFolder, "upload", _name + ".zip")));
        }

        #endregion

        #region DatabaseCreate

        [Fact]
        public void DatabaseCreate_DeploysTheDacpac_AndTheNewDatabaseKeepsSystemParameters()
        {
            UploadDacPac(Version1, _name + ".dacpac", DacPac(Version1));

            var result = _fixture.Post("DatabaseCreate", NewDatabase(Version1, _name + ".dacpac"));

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.True(DatabaseExists());
            // Writing and reading a parameter in the new database shows that its SystemParameters
            // table was deployed.
            var parameter = new SystemParameter { Key = "PackageTest", Value = "deployed", DataType = "string", Description = "Set by PackageTests", Database = NewDatabase(Version1, null) };
            Assert.Equal(HttpStatusCode.OK, _fixture.Post("SystemParametersSet", parameter).Status);
            Assert.Equal("deployed", _fixture.Post("SystemParametersGet", parameter).Data<string>());
        }

        [Fact]
        public void DatabaseCreate_OfAnExistingDatabase_AnswersAlreadyExists()
        {
            UploadDacPac(Version1, _name + ".dacpac", DacPac(Version1));
            Assert.Equal(HttpStatusCode.OK, _fixture.Post("DatabaseCreate", NewDatabase(Version1, _name + ".dacpac")).Status);

            var result = _fixture.Post("DatabaseCreate", NewDatabase(Version1, _name + ".dacpac"));

            // A second create of the same database fails with a titled error instead of
            // redeploying.
            Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
            Assert.Equal("Database already exists", result.Body.Collection.Error.Title);
        }

        /// <summary>
        /// With data and log folders the database is created by IMConfigDeployer before SqlPackage publishes to it.
        /// </summary>
        [Fact]
        public void DatabaseCreate_WithDataAndLogFolders_DeploysTheDacpac()
        {
            UploadDacPac(Version1, _name + ".dacpac", DacPac(Version1));
            var database = NewDatabase(Version1, _name + ".dacpac");
            database.DefaultPath = Path.GetTempPath();
            database.DefaultPathLog = Path.GetTempPath();

            var result = _fixture.Post("DatabaseCreate", database);

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.True(DatabaseExists());
        }

        /// <summary>
        /// The database that IMConfigDeployer created is removed again when SqlPackage fails on a file that is no dacpac.
        /// </summary>
        [Fact]
        public void DatabaseCreate_WhenTheDeployFails_RemovesTheDatabase()
        {
            // Bytes that are not a zip, so the deploy tool cannot load the package.
            UploadDacPac(Version1, _name + ".dacpac", Encoding.UTF8.GetBytes("not a dacpac"));
            var database = NewDatabase(Version1, _name + ".dacpac");
            database.DefaultPath = Path.GetTempPath();
            database.DefaultPathLog = Path.GetTempPath();

            var result = _fixture.Post("DatabaseCreate", database);

            Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
            Assert.Equal("Failed to create/install database", result.Body.Collection.Error.Title);
            Assert.Contains("Could not load package", result.Body.Collection.Error.Message);
            // The database created before the failed publish is gone afterwards.
            Assert.False(DatabaseExists());
        }

        #endregion

        #region DatabaseUpdate

        /// <summary>
        /// A missing package file shows whether a deploy was tried: with the deployed version it is not
        /// (200), with a higher one it is (500); once the higher version is deployed it is not tried again.
        /// </summary>
        [Fact]
        public void DatabaseUpdate_RedeploysOnlyAHigherVersion()
        {
            UploadDacPac(Version1, _name + ".dacpac", DacPac(Version1));
            Assert.Equal(HttpStatusCode.OK, _fixture.Post("DatabaseCreate", NewDatabase(Version1, _name + ".dacpac")).Status);

            // Same version as deployed: no deploy is tried, so the missing file never matters.
            Assert.Equal(HttpStatusCode.OK, _fixture.Put("DatabaseUpdate", NewDatabase(Version1, "missing.dacpac")).Status);
            // Higher version: the deploy is tried and fails on the missing file.
            Assert.Equal(HttpStatusCode.InternalServerError, _fixture.Put("DatabaseUpdate", NewDatabase(Version2, "missing.dacpac")).Status);

            UploadDacPac(Version2, _name + ".dacpac", DacPac(Version2));
            // With the real file uploaded under Version2, the update succeeds and the database now
            // reports 2.0.0.0.
            Assert.Equal(HttpStatusCode.OK, _fixture.Put("DatabaseUpdate", NewDatabase(Version2, _name + ".dacpac")).Status);

            Assert.Equal(HttpStatusCode.OK, _fixture.Put("DatabaseUpdate", NewDatabase(Version2, "missing.dacpac")).Status);
        }

        /// <summary>
        /// A SqlPackage.exe that writes more error output than a pipe holds before it exits, as a failing deploy can.
        /// </summary>
        [Fact]
        public void DeployWithSqlPackage_ReadsAllOfALargeErrorOutput()
        {
            string sqlPackage = Path.Combine(Path.GetTempPath(), _name + ".sh");
            // A shell script used as the tool: it writes 2000 lines to standard error and exits
            // with 1. That is more than a pipe buffer holds, so the call hangs unless stderr is
            // read while the process runs.
            File.WriteAllText(sqlPackage, "#!/bin/sh\nseq 1 2000 | sed 's/^/*** Could not deploy package, error line /' >&2\nexit 1\n");
            // Marks the script executable. The test needs a Unix-like host with sh, seq, sed and
            // chmod.
            Process.Start("chmod", "+x " + sqlPackage).WaitForExit();

            // Runs on a task, so a hang on an unread pipe shows up as a timeout instead of
            // blocking the test run.
            var deploy = Task.Run(() => DatabaseHelper.DeployWithSqlPackage(sqlPackage, _name, "localhost", _name + ".dacpac"));

            Assert.True(deploy.Wait(TimeSpan.FromMinutes(1)));
            // The last line proves the whole error stream was read, with each line ending in the
            // platform newline.
            Assert.Contains("error line 2000" + Environment.NewLine, deploy.Result);
            Assert.EndsWith("Exit code: 1", deploy.Result);
        }

        #endregion

        #region FindSqlPackage

        [Fact]
        public void FindSqlPackage_AnswersThePathOfTheInstalledSqlPackage()
        {
            var result = _fixture.Get("FindSqlPackage?server=localhost");

            Assert.Equal(HttpStatusCode.OK, result.Status);
            // Expected at the path described in the class summary, built from the ProgramFiles
            // environment variable.
            Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Microsoft SQL Server", "150", "DAC", "bin", "SqlPackage.exe"), result.Data<string>());
        }

        #endregion
    }
}
