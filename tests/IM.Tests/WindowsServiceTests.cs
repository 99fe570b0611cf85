/*
 * Exercises the service-management operations end to end through the shared ServiceFixture,
 * posting each operation by name and checking the HTTP status, the returned data and the files
 * left on disk. Every request comes from Service(), which uses a per-instance service name and
 * install folder, so tests do not step on each other's uploads or registrations. Install chains
 * Upload and ServiceInstall, so the status, start, stop and update tests all begin from a
 * registered, stopped version 1. Registration is checked by reading the tab-separated records in
 * the sc data file.
 */
namespace IM.Tests
{
    using IM.Libraries.ServiceApi.Models;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.ServiceProcess;
    using System.Xml.Linq;
    using VALRITO.Models.Update;
    using VALRITO.Models.Update.AppSettings;
    using VALRITO.Models.Update.Types;
    using Xunit;
    using EndPoint = VALRITO.Models.Update.AppSettings.EndPoint;
    using UploadZipFile = VALRITO.Models.Update.Upload.ZipFile;

    /// <summary>
    /// The Windows service operations, with the sc.exe stand-in (stubs/sc) on the PATH.
    /// </summary>
    [Collection("Service")]
    public class WindowsServiceTests
    {
        #region Setup

        private readonly ServiceFixture _fixture;
        /// <summary>
        /// Eight hex characters of a new Guid, e.g. "ImTestServicea1b2c3d4", give each test
        /// instance its own name, which also keys the package filename, the install folder and the
        /// sc record.
        /// </summary>
        private readonly string _name = "ImTestService" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _installPath;

        public WindowsServiceTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            // Nothing here creates or deletes this folder; the tested operations write into it.
            _installPath = Path.Combine(Path.GetTempPath(), "im-service-tests", _name);
        }

        private string ConfigPath
        {
            // Must agree with Folder and AppConfig.Filename in Service(), since install and update
            // write the settings into that file.
            get { return Path.Combine(_installPath, "Svc", "Svc.exe.config"); }
        }

        private static string ScDataFile
        {
            // Falls back to sc.services in the temp folder when SC_DATA_FILE is unset; the install
            // test reads registrations back from this file.
            get { return Environment.GetEnvironmentVariable("SC_DATA_FILE") ?? Path.Combine(Path.GetTempPath(), "sc.services"); }
        }

        /// <summary>
        /// Uploads a zip of Svc/Svc.exe (holding content) and Svc/Svc.exe.config, as the given version.
        /// </summary>
        private void Upload(Version version, string content)
        {
            const string config = "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration>"
                + "<connectionStrings><add name=\"IMConfig\" connectionString=\"Server=packaged\" /></connectionStrings>"
                + "<system.serviceModel><services><service name=\"Svc\"><endpoint name=\"Api\" address=\"http://packaged/\" binding=\"webHttpBinding\" contract=\"Svc\" /></service></services></system.serviceModel>"
                + "</configuration>";

            // Zip takes alternating entry path and content arguments.
            byte[] zip = ServiceFixture.Zip("Svc/Svc.exe", content, "Svc/Svc.exe.config", config);

            // The filename and version must match Service().Filename and the requested Version,
            // because install and update look up the package by both.
            var upload = _fixture.Post("Upload", new UploadZipFile { Version = version, Filename = _name + ".zip", File = Convert.ToBase64String(zip) });
            Assert.Equal(HttpStatusCode.OK, upload.Status);
        }

        private WindowsService Service(string serviceName = null)
        {
            return new WindowsService
            {
                Server = "localhost",
                Path = _installPath,
                ServiceName = serviceName ?? _name,
                ServiceAccount = new Account { Name = @"IMTEST\imuser", Password = "ImPassword1" },
                Folder = "Svc",
                Executable = "Svc.exe",
                Version = new Version(1, 0, 0, 0),
                Filename = _name + ".zip",
                AppConfig = new AppConfig
                {
                    Filename = "Svc.exe.config",
                    ConnectionStrings = { new ConnectionString { Action = SettingsAction.CreateOrUpdate, Name = "IMConfig", Value = "Server=installed" } },
                    EndPoints = { new EndPoint { Action = SettingsAction.CreateOrUpdate, Name = "Api", Address = "http://installed/" } }
                }
            };
        }

        /// <summary>
        /// The ServiceInstall status is returned unchecked; callers assert it.
        /// </summary>
        private ApiResult Install()
        {
            Upload(new Version(1, 0, 0, 0), "version 1");
            return _fixture.Post("ServiceInstall", Service());
        }

        private ServiceControllerStatus Status()
        {
            // Asserts OK here because the status is read from the response data rather than from
            // the HTTP code.
            var result = _fixture.Post("ServiceStatus", Service());
            Assert.Equal(HttpStatusCode.OK, result.Status);
            return result.Data<ServiceControllerStatus>();
        }

        private ExecutedActionMessage Action(string operation, string serviceName = null)
        {
            // Start and stop still answer OK when the action itself fails; that outcome is carried
            // in StatusOk and Message instead.
            var result = _fixture.Post(operation, Service(serviceName));
            Assert.Equal(HttpStatusCode.OK, result.Status);
            return result.Data<ExecutedActionMessage>();
        }

        #endregion

        #region Tests

        [Fact]
        public void ServiceServerConnection_LocalhostIsTrue_UnresolvableNameIsAnError()
        {
            Assert.True(_fixture.Post("ServiceServerConnection", Service()).Data<bool>());

            var unresolvable = Service();
            // The .invalid top-level domain never resolves, so the connection check fails and
            // answers 500 rather than false.
            unresolvable.Server = "no-such-host.invalid";
            Assert.Equal(HttpStatusCode.InternalServerError, _fixture.Post("ServiceServerConnection", unresolvable).Status);
        }

        [Fact]
        public void ServicePathAvailable_ExistingRootIsTrue_MissingRootIsNotFound()
        {
            Assert.True(_fixture.Post("ServicePathAvailable", Service()).Data<bool>());

            var missing = Service();
            // A path on a drive letter that the test machine does not have; the operation answers
            // 404 with this error title instead of false.
            missing.Path = @"Q:\Services\Missing";
            var result = _fixture.Post("ServicePathAvailable", missing);
            Assert.Equal(HttpStatusCode.NotFound, result.Status);
            Assert.Equal("Path is not available", result.Body.Collection.Error.Title);
        }

        [Fact]
        public void ServiceExists_FailsOnMonoWhereServiceControllerListingIsNotImplemented()
        {
            // ServiceHelper.Exists calls ServiceController.GetServices before asking sc, and Mono
            // does not implement it, so the operation answers 500 on this machine.
            Assert.Equal(HttpStatusCode.OK, Install().Status);
            Assert.Equal(HttpStatusCode.InternalServerError, _fixture.Post("ServiceExists", Service()).Status);
        }

        [Fact]
        public void ServiceInstall_UnpacksWritesSettingsAndRegistersTheService()
        {
            var result = Install();

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.True(result.Data<bool>());
            Assert.Equal("version 1", File.ReadAllText(Path.Combine(_installPath, "Svc", "Svc.exe")));
            var config = XDocument.Load(ConfigPath);
            Assert.Equal("Server=installed", config.Descendants("connectionStrings").Elements("add").Single().Attribute("connectionString").Value);
            Assert.Equal("http://installed/", config.Descendants("endpoint").Single().Attribute("address").Value);
            // A record is the service name followed by tab-separated fields; Skip(1) drops the
            // name so only the stored fields are compared, ending with the full path to Svc.exe
            // under the install folder.
            var registered = File.ReadAllLines(ScDataFile).Single(line => line.StartsWith(_name + "\t")).Split('\t');
            Assert.Equal(new[] { "1", "auto", @"IMTEST\imuser", Path.Combine(_installPath, "Svc", "Svc.exe") }, registered.Skip(1));
        }

        [Fact]
        public void ServiceStatus_IsStoppedAfterInstall()
        {
            Assert.Equal(HttpStatusCode.OK, Install().Status);

            Assert.Equal(ServiceControllerStatus.Stopped, Status());
        }

        [Fact]
        public void ServiceStart_StartsTheService()
        {
            Assert.Equal(HttpStatusCode.OK, Install().Status);

            var message = Action("ServiceStart");

            Assert.True(message.StatusOk);
            Assert.Equal(string.Format("Service '{0}' on machine 'localhost' has been started.", _name), message.Message);
            Assert.Equal(ServiceControllerStatus.Running, Status());
        }

        [Fact]
        public void ServiceStart_UnknownServiceDoesNotExist()
        {
            // No install happens first, and the suffix keeps the name unregistered; the call still
            // answers HTTP OK, with StatusOk false.
            var message = Action("ServiceStart", _name + "Unknown");

            Assert.False(message.StatusOk);
            Assert.Equal(string.Format("Service '{0}Unknown' on machine 'localhost' does not exist.", _name), message.Message);
        }

        [Fact]
        public void ServiceStop_StopsTheService()
        {
            Assert.Equal(HttpStatusCode.OK, Install().Status);
            // The service is started first, so the stop is observable as a change from Running
            // back to Stopped.
            Assert.True(Action("ServiceStart").StatusOk);

            var message = Action("ServiceStop");

            Assert.True(message.StatusOk);
            Assert.Equal(string.Format("Service '{0}' on machine 'localhost' has been stopped.", _name), message.Message);
            Assert.Equal(ServiceControllerStatus.Stopped, Status());
        }

        [Fact]
        public void ServiceUpdate_BacksUpReplacesFilesKeepsSettingsAndRestarts()
        {
            Assert.Equal(HttpStatusCode.OK, Install().Status);
            Assert.True(Action("ServiceStart").StatusOk);
            // Version 2 must be uploaded before the update, because the update looks up the
            // package by the version in the request.
            Upload(new Version(2, 0, 0, 0), "version 2");
            var update = Service();
            update.Version = new Version(2, 0, 0, 0);

            var result = _fixture.Post("ServiceUpdate", update);

            Assert.Equal(HttpStatusCode.OK, result.Status);
            // The response data is the backup's filename, which ends with the package filename and
            // is stored under the fixture's backup folder.
            string backup = result.Data<string>();
            Assert.EndsWith(_name + ".zip", backup);
            Assert.True(File.Exists(Path.Combine(_fixture.ServiceFolder, "backup", backup)));
            Assert.Equal("version 2", File.ReadAllText(Path.Combine(_installPath, "Svc", "Svc.exe")));
            var config = XDocument.Load(ConfigPath);
            // The settings hold the installed values rather than the packaged ones, so the update
            // applies AppConfig again after replacing the files.
            Assert.Equal("Server=installed", config.Descendants("connectionStrings").Elements("add").Single().Attribute("connectionString").Value);
            Assert.Equal("http://installed/", config.Descendants("endpoint").Single().Attribute("address").Value);
            Assert.Equal(ServiceControllerStatus.Running, Status());
        }

        [Fact]
        public void ServiceUpdate_WithoutTheUploadedPackage_RollsBackRestartsAndAnswersTheError()
        {
            Assert.Equal(HttpStatusCode.OK, Install().Status);
            var update = Service();
            // No package was uploaded for 2.5, so the update fails; the test then expects the
            // version 1 files to remain and the service to be Running, even though it was never
            // started before the update.
            update.Version = new Version(2, 5, 0, 0);

            var result = _fixture.Post("ServiceUpdate", update);

            Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
            Assert.Equal("version 1", File.ReadAllText(Path.Combine(_installPath, "Svc", "Svc.exe")));
            Assert.Equal(ServiceControllerStatus.Running, Status());
        }

        #endregion
    }
}
