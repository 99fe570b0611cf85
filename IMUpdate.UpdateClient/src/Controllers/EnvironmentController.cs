/*
 * An MVC controller that shows a customer environment's installed component versions and lets the
 * user view and edit its log agent sources and system parameters through a remote update service.
 * Most actions first resolve an installation (database plus service address) for a CustomerName
 * and Environment pair through AppJsonHelper. They then open an ApiConnectionManager to that
 * address and check IsAlive before posting named actions. Each response body is deserialized into
 * an ApiCollection and converted with ToObject. GET actions throw when the service is down or
 * reports an exception, while POST actions put an error message into the view model and re-render
 * the form.
 */
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Common;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service;
using VALRITO.Models.Generic;
using VALRITO.Models.Generic.Api.Collection_Json;
using VALRITO.Models.Generic.Artifacts;
using VALRITO.Models.Generic.File;
using VALRITO.Models.Update;
using VALRITO.Models.Update.IM.Config;
using VALRITO.Models.Update.Types;
using IM.Libraries.Utils;
using IMUpdate.UpdateClient.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;

namespace IMUpdate.UpdateClient.Controllers
{
    public class EnvironmentController : BaseController
    {
        /// <summary>
        /// Landing page: reports the highest uploaded version and the configured customers. The
        /// configuration file path is read straight from the AppConfigurationFile app setting here,
        /// whereas most other actions go through GetAppConfigurationFile.
        /// </summary>
        public ActionResult Index()
        {
            try
            {
                Models.ViewModels.UpdateIndexViewModel model = new Models.ViewModels.UpdateIndexViewModel();
                // Looked up in the folder returned by GetPath("versions").
                model.HighestVersionAvailable = Helpers.VersionsHelper.GetHighest(GetPath("versions"));
                Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(ConfigurationManager.AppSettings["AppConfigurationFile"]);
                model.Customers = helper.GetCustomers();
                return View(model);
            }
            catch (UnauthorizedAccessException ex)
            {
                 var error = new VALRITO.Models.Generic.Api.Collection_Json.Error();
                error.Code = "500";
                error.Message = ex.Message;

                return Redirect(Url.Action("Index", "Error", new
                {
                    errorCode = error.Code,
                    ex = ex,
                    message = "Check permissions for the IIS application pool user",
                    helpText = HttpUtility.UrlEncode(error.Message),
                    logError = true
                }));
            }
            catch (Exception)
            {
                // Any other exception is rethrown with its original stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Builds the details page for one environment: the versions packaged in the newest upload,
        /// whether the update service answers, and where SqlPackage and the dacpacs live. The
        /// service state is only reported, so the page still renders when the service is down.
        /// </summary>
        public ActionResult Details(string CustomerName, string Environment)
        {
            Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(GetAppConfigurationFile());

            Models.Settings.Installation installation = helper.GetInstallation(CustomerName, Environment);

            SystemParameter systemParameter = Helpers.SystemParametersHelper.ProductArtifactsPath;
            systemParameter.Database = installation.DatabaseInstallation.Database;

            List<ArtifactInformation> artifactsInformation = new List<ArtifactInformation>();

            // Connection to the update service at the address stored for this installation.
            ApiConnectionManager apiConnectionManager = new ApiConnectionManager(installation.DatabaseInstallation.ServiceAddress, "00000000-0000-0000-0000-000000000000");

            bool isAlive = apiConnectionManager.IsAlive();

            // Newest version found under UpdatesFolder. It is null when nothing has been uploaded
            // yet, and the next check then sends the user to the upload page instead of building
            // paths from it.
            Version version = Helpers.VersionsHelper.GetHighest(UpdatesFolder);

            if (version == null)
            {
                return RedirectToAction("Index", "Upload", new { message = "To be able see enviroment details, upload the installation files for Integration Manager" });
            }

            // Folder of the newest upload, e.g. UpdatesFolder\<version>, from which every
            // component version below is read.
            String path = System.IO.Path.Combine(UpdatesFolder, version.ToString());

            Models.ViewModels.EnvironmentDetailsViewModel viewModel = new Models.ViewModels.EnvironmentDetailsViewModel();

            // So we are able to check the highest version prior to new installation
            viewModel.HighestVersionAvailable = Helpers.VersionsHelper.GetHighest(GetPath("versions"));

            // Each component's version comes from its package in that folder. The two databases
            // are read from dacpac files and the five services and web apps from zip files, with
            // the resulting version rendered as a string.
            viewModel.Versions = new List<Models.ViewModels.TypeVersion>();
            viewModel.Versions.Add(new Models.ViewModels.TypeVersion { Name = "IMConfig", Version = Helpers.VersionsHelper.GetVersionFromDacPac(System.IO.Path.Combine(path, Models.UpdaterConstants.ConfigurationDacPac)).ToString() });
            viewModel.Versions.Add(new Models.ViewModels.TypeVersion { Name = "IMLog", Version = Helpers.VersionsHelper.GetVersionFromDacPac(System.IO.Path.Combine(path, Models.UpdaterConstants.LogDacPac)).ToString() });
            viewModel.Versions.Add(new Models.ViewModels.TypeVersion { Name = "LogAPI", Version = Helpers.VersionsHelper.GetVersionFromZip(System.IO.Path.Combine(path, Models.UpdaterConstants.LogApiZip)).ToString() });
            viewModel.Versions.Add(new Models.ViewModels.TypeVersion { Name = "LoggingService", Version = Helpers.VersionsHelper.GetVersionFromZip(System.IO.Path.Combine(path, Models.UpdaterConstants.LoggingServiceZip)).ToString() });
            viewModel.Versions.Add(new Models.ViewModels.TypeVersion { Name = "MonitoringService", Version = Helpers.VersionsHelper.GetVersionFromZip(System.IO.Path.Combine(path, Models.UpdaterConstants.MonitoringServiceZip)).ToString() });
            viewModel.Versions.Add(new Models.ViewModels.TypeVersion { Name = "WebAPI", Version = Helpers.VersionsHelper.GetVersionFromZip(System.IO.Path.Combine(path, Models.UpdaterConstants.WebApiZip)).ToString() });
            viewModel.Versions.Add(new Models.ViewModels.TypeVersion { Name = "WebClient", Version = Helpers.VersionsHelper.GetVersionFromZip(System.IO.Path.Combine(path, Models.UpdaterConstants.WebClientZip)).ToString() });
            
            // For the SPA view we need a correct Json
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.StringEscapeHandling = StringEscapeHandling.EscapeHtml;
            string versionsJson = JsonConvert.SerializeObject(viewModel.Versions, settings);
            // The JSON is escaped again so it can sit inside a JavaScript string literal in the
            // view.
            viewModel.VersionsJson = HttpUtility.JavaScriptStringEncode(versionsJson);

            viewModel.CustomerName = CustomerName;
            viewModel.Environment = Environment;
            viewModel.UpdateServiceIsAlive = isAlive;
            viewModel.Installation = installation;

            string sqlPackagePath = IM.Libraries.Utils.IMDatabase.FindSqlPackage("localhost", 200);
            // A blank or whitespace result is normalised to an empty string, so the view always
            // gets a string rather than null.
            if (String.IsNullOrWhiteSpace(sqlPackagePath))
            {
                ViewBag.SqlPackagePath = "";
            }
            else
            {
                ViewBag.SqlPackagePath = sqlPackagePath;
            }

            // Dacpac location offered to the view, built from the versions folder plus the highest
            // version number.
            ViewBag.DacpacPath = System.IO.Path.Combine(GetPath("versions"), version.ToString());

            return View(viewModel);
        }

        /// <summary>
        /// Queries the service for one artifact's runtime information. IsAlive is set to true only
        /// when the response converts to a non-null Information object. Any exception, whether from
        /// the call, the deserialization or a missing body, is swallowed and reported as IsAlive =
        /// false. When Information comes back null without an exception, IsAlive is left as the new
        /// object had it.
        /// </summary>
        private static ArtifactInformation GetArtifactInformation(ApiConnectionManager apiConnectionManager, Artifact artifact)
        {
            ArtifactInformation artifactInformation = new ArtifactInformation();

            artifactInformation.Artifact = artifact;
            try
            {
                ApiResponse response = apiConnectionManager.PostAction("ArtifactInformationGet", artifact);
                ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);
                artifactInformation.Information = apiCollection.ToObject<Information>();

                if (artifactInformation.Information != null)
                {
                    artifactInformation.IsAlive = true;
                }

            }
            catch
            {
                artifactInformation.IsAlive = false;
            }

            return artifactInformation;
        }

        #region Log Agent
        /// <summary>
        /// Lists every log agent source in the installation's database. It throws when the service
        /// is unreachable or its response carries an exception.
        /// </summary>
        [HttpGet]
        public ActionResult BizTalkLogAgents(string CustomerName, string Environment)
        {
            Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(GetAppConfigurationFile());

            Models.Settings.Installation installation = helper.GetInstallation(CustomerName, Environment);

            Database database = installation.DatabaseInstallation.Database;

            Models.ViewModels.UpdateLogAgentSourcesViewModel model = new Models.ViewModels.UpdateLogAgentSourcesViewModel();

            ApiConnectionManager apiConnectionManager = new ApiConnectionManager(installation.DatabaseInstallation.ServiceAddress, "00000000-0000-0000-0000-000000000000");
            if (apiConnectionManager.IsAlive())
            {
                ApiResponse response = apiConnectionManager.PostAction("LogAgentSourcesGetAll", database);
                ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);

                if (response.Exception != null)
                {
                    // The service's exception is wrapped as the inner exception so its detail is
                    // kept.
                    throw new NotImplementedException("got exception", response.Exception);
                }

                // The collection is converted to the list the view iterates over.
                model.LogAgentSources = apiCollection.ToObject<List<LogAgentSource>>();
            }
            else
            {
                throw new NotImplementedException("not avaialble");
            }

            // Set ViewModel data
            model.CustomerName = CustomerName;
            model.Environment = Environment;

            return View(model);
        }

        /// <summary>
        /// Shares the action name BizTalkLogAgent with the POST handler below; MVC picks between
        /// them by HTTP verb. A null LogAgentSourceId means a new source is being created.
        /// </summary>
        [HttpGet]
        [ActionName("BizTalkLogAgent")]
        public ActionResult BizTalkLogAgentGet(int? LogAgentSourceId, string CustomerName, string Environment)
        {
            Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(GetAppConfigurationFile());

            Models.Settings.Installation installation = helper.GetInstallation(CustomerName, Environment);

            Database database = installation.DatabaseInstallation.Database;

            Models.ViewModels.UpdateLogAgentSourceViewModel model = new Models.ViewModels.UpdateLogAgentSourceViewModel();

            ApiConnectionManager apiConnectionManager = new ApiConnectionManager(installation.DatabaseInstallation.ServiceAddress, "00000000-0000-0000-0000-000000000000");
            // The service is needed only to load an existing source. With LogAgentSourceId = null
            // the default form renders even when the service is down. With LogAgentSourceId = 5
            // and the service down, the else branch throws.
            if (LogAgentSourceId == null || apiConnectionManager.IsAlive())
            {
                if (LogAgentSourceId != null)
                {
                    // The database is sent along with the id so the service knows which
                    // installation to read from.
                    ApiResponse response = apiConnectionManager.PostAction("LogAgentSourceGet", new LogAgentSource { LogAgentSourceId = LogAgentSourceId, Database = database });
                    ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);

                    if (response.Exception != null)
                    {
                        throw new NotImplementedException("got exception", response.Exception);
                    }

                    model.LogAgentSource = apiCollection.ToObject<LogAgentSource>();
                }
                else
                {
                    // Setup a model with Default data
                    model.LogAgentSource = new LogAgentSource
                    {
                        BizTalkLogAgent = new BizTalkLogAgent
                        {
                            BizTalkLogAgentId = null,
                            MgmtServerName = "localhost",
                            MgmtDatabaseName = "BizTalkMgmtDb",
                            DTAServerName = "localhost",
                            DTADatabaseName = "BizTalkDTADb",
                            CopyTrackedEventsAndDataPollingInterval = 30,
                            MaxNumberOfEvents = 5000,
                            MaxNumberOfDataRows = 500,
                            IsActive = true,
                            IsDeleted = false,
                            SyncEndPointsPollingInterval = 60,
                            SyncEndPointsTracking = true
                        },
                        LogAgentValueId = 1,
                        IsDeleted = false,
                        LogAgentSourceId = null,
                        Name = "BizTalk Log Agent",
                        Description = "Integration Manager Log Agent for BizTalk. This Log Agent is responsible for copying BizTalk DTA events and data."
                    };
                }

                // Add database to LogAgentSource (Needed if we save data)
                model.LogAgentSource.Database = database;


                // The BizTalk section counts as enabled exactly when the source has a
                // BizTalkLogAgent. For the default model built above this is always true.
                if (model.LogAgentSource.BizTalkLogAgent == null)
                {
                    model.IsBizTalkActivated = false;
                }
                else
                {
                    model.IsBizTalkActivated = true;
                }
            }
            else
            {
                throw new NotImplementedException("not avaialble");
            }

            // Set ViewModel data
            model.CustomerName = CustomerName;
            model.Environment = Environment;

            return View(model);
        }

        /// <summary>
        /// Saves a log agent source. All existing sources are fetched first so that a
        /// LogAgentValueId already taken by another source is rejected before anything is written.
        /// Failures are shown on the form rather than thrown, except when the lookup itself reports
        /// an exception.
        /// </summary>
        [HttpPost]
        [ActionName("BizTalkLogAgent")]
        public ActionResult BizTalkLogAgentPost([System.Web.Http.FromBody]LogAgentSource LogAgentSource, string CustomerName, string Environment)
        {
            Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(GetAppConfigurationFile());

            Models.Settings.Installation installation = helper.GetInstallation(CustomerName, Environment);

            Database database = installation.DatabaseInstallation.Database;

            Models.ViewModels.UpdateLogAgentSourceViewModel model = new Models.ViewModels.UpdateLogAgentSourceViewModel();

            ApiConnectionManager apiConnectionManager = new ApiConnectionManager(installation.DatabaseInstallation.ServiceAddress, "00000000-0000-0000-0000-000000000000");
            if (apiConnectionManager.IsAlive())
            {
                // Add database to LogAgentSource
                LogAgentSource.Database = database;

                // Get log agent sources
                ApiResponse response = apiConnectionManager.PostAction("LogAgentSourcesGetAll", database);
                ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);

                if (response.Exception != null)
                {
                    throw new NotImplementedException("got exception", response.Exception);
                }

                var allLogAgentSources = apiCollection.ToObject<List<LogAgentSource>>();

                // A clash means the same value id on a source with a different id. Example: saving
                // a new source (id null) with value id 1 while source 3 uses value id 1 gives 3 !=
                // null, so it is rejected. Editing source 3 itself with value id 1 is allowed,
                // because that row is excluded by its equal id.
                if (allLogAgentSources.Any(las => las.LogAgentValueId == LogAgentSource.LogAgentValueId && las.LogAgentSourceId != LogAgentSource.LogAgentSourceId))
                {
                    model.ApiMessage = new Models.ViewModels.ApiMessage { Code = "", Title = "Log Agent Value Id", Message = "The Log Agent Value Id in use on an other Log Agent make sure to set a valid Log Agent Value Id" };
                    model.ApiState = Models.ViewModels.ApiState.Error;
                    // The posted data is put back so the user can correct the value id without
                    // retyping the form.
                    model.LogAgentSource = LogAgentSource;
                }
                else
                {
                    response = apiConnectionManager.PostAction("LogAgentSourceSet", LogAgentSource);
                    apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);

                    if (response.Exception != null)
                    {
                        // Error details from the service's collection+json error block are
                        // preferred when present. Otherwise the full exception text is shown.
                        if (apiCollection != null && apiCollection.Collection != null && apiCollection.Collection.Error != null)
                        {
                            model.ApiMessage = new Models.ViewModels.ApiMessage { Code = apiCollection.Collection.Error.Code, Title = apiCollection.Collection.Error.Title, Message = apiCollection.Collection.Error.Message };
                        }
                        else
                        {
                            model.ApiMessage = new Models.ViewModels.ApiMessage { Title = "Error could not save", Message = response.Exception.ToString() };
                        }
                        model.ApiState = Models.ViewModels.ApiState.Error;

                        Log.LogError("Error could not save system parameter", response.Exception);

                        model.LogAgentSource = LogAgentSource;
                    }
                    else
                    {
                        // On success the form shows the source as returned by the service (which
                        // may now carry its new id). The database is reattached so a further save
                        // from this form still targets it.
                        model.LogAgentSource = apiCollection.ToObject<LogAgentSource>();
                        model.LogAgentSource.Database = database;

                        model.ApiMessage = new Models.ViewModels.ApiMessage { Title = "Saved", Message = "Remember to restart IM Logging Service, for changes to take effect" };
                        model.ApiState = Models.ViewModels.ApiState.OK;
                    }
                }

                // Recomputed from whichever source ended up in the model, the saved one or the
                // rejected input.
                if (model.LogAgentSource.BizTalkLogAgent == null)
                {
                    model.IsBizTalkActivated = false;
                }
                else
                {
                    model.IsBizTalkActivated = true;
                }
            }
            else
            {
                // With the service offline the model's LogAgentSource stays unset and only the
                // error message is shown.
                model.ApiMessage = new Models.ViewModels.ApiMessage { Message = "Error the Update service is not online" };
                model.ApiState = Models.ViewModels.ApiState.Error;
            }

            // Set ViewModel data
            model.CustomerName = CustomerName;
            model.Environment = Environment;

            return View(model);

        }
        #endregion // Log Agent

        #region SystemParameter
        /// <summary>
        /// Lists all system parameters of the installation's database. It throws when the service
        /// is unreachable or reports an exception.
        /// </summary>
        [HttpGet]
        public ActionResult SystemParameters(string CustomerName, string Environment)
        {
            Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(GetAppConfigurationFile());

            Models.Settings.Installation installation = helper.GetInstallation(CustomerName, Environment);

            Database database = installation.DatabaseInstallation.Database;

            Models.ViewModels.UpdateSystemParametersViewModel model = new Models.ViewModels.UpdateSystemParametersViewModel();

            ApiConnectionManager apiConnectionManager = new ApiConnectionManager(installation.DatabaseInstallation.ServiceAddress, "00000000-0000-0000-0000-000000000000");
            if (apiConnectionManager.IsAlive())
            {
                ApiResponse response = apiConnectionManager.PostAction("SystemParametersGetAll", database);
                ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);

                if (response.Exception != null)
                {
                    throw new NotImplementedException("got exception", response.Exception);
                }

                model.SystemParameters = apiCollection.ToObject<List<SystemParameter>>();
            }
            else
            {
                throw new NotImplementedException("not avaialble");
            }

            // Set ViewModel data
            model.CustomerName = CustomerName;
            model.Environment = Environment;

            return View(model);
        }

        /// <summary>
        /// Edit form for a single system parameter. Only its value is fetched from the service.
        /// Key, DataType and Description are taken from the request values, so the form shows
        /// whatever the caller passed for them.
        /// </summary>
        [HttpGet]
        public ActionResult SystemParameter(string Key, string DataType, string Description, string CustomerName, string Environment)
        {
            Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(GetAppConfigurationFile());

            Models.Settings.Installation installation = helper.GetInstallation(CustomerName, Environment);

            Database database = installation.DatabaseInstallation.Database;

            Models.ViewModels.UpdateSystemParameterViewModel model = new Models.ViewModels.UpdateSystemParameterViewModel();

            ApiConnectionManager apiConnectionManager = new ApiConnectionManager(installation.DatabaseInstallation.ServiceAddress, "00000000-0000-0000-0000-000000000000");
            if (apiConnectionManager.IsAlive())
            {
                // The key and the target database are what the service needs to find the
                // parameter.
                ApiResponse response = apiConnectionManager.PostAction("SystemParametersGet", new SystemParameter { Key = Key, Database = database });
                ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);

                if( response.Exception != null)
                {
                    throw new NotImplementedException("got exception", response.Exception);
                }

                // If we dont have the parameter we add empty data form form, as the controler has needed information about name etc.
                model.SystemParameter = new SystemParameter();
                model.SystemParameter.Key = Key;
                model.SystemParameter.Description = Description;
                model.SystemParameter.DataType = DataType;
                // This is somwhere where things go really bad. If a systemparameter is NULL in the database the data is null, and we cant use ToObject<SystemParameter>();
                model.SystemParameter.Value = apiCollection.ToObject<string>();
            }
            else
            {
                throw new NotImplementedException("not avaialble");
            }

            // Set ViewModel data
            model.CustomerName = CustomerName;
            model.Environment = Environment;

            return View(model);
        }

        /// <summary>
        /// POST counterpart of the form above, distinguished from it by [HttpPost]. It writes the
        /// value through SystemParametersSet and re-renders the same view with a success or error
        /// message.
        /// </summary>
        [HttpPost]
        public ActionResult SystemParameter(string CustomerName, string Environment, [System.Web.Http.FromBody]SystemParameter SystemParameter)
        {
            Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(GetAppConfigurationFile());

            Models.Settings.Installation installation = helper.GetInstallation(CustomerName, Environment);

            Database database = installation.DatabaseInstallation.Database;

            Models.ViewModels.UpdateSystemParameterViewModel model = new Models.ViewModels.UpdateSystemParameterViewModel();

            ApiConnectionManager apiConnectionManager = new ApiConnectionManager(installation.DatabaseInstallation.ServiceAddress, "00000000-0000-0000-0000-000000000000");
            if (apiConnectionManager.IsAlive())
            {
                // For some reason if Value is emty SystemParameterSet gets an error http/500 for some reason.
                if( SystemParameter.Value == null )
                {
                    SystemParameter.Value = "";
                }
                // The target database always comes from configuration, not from the posted form.
                SystemParameter.Database = database;
                ApiResponse response = apiConnectionManager.PostAction("SystemParametersSet", SystemParameter);
                ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);

                // Saved or not, the parameter goes back in the model, so the form keeps the user's input.
                model.SystemParameter = SystemParameter;

                if (response.Exception != null)
                {
                    // On failure the full exception text is shown to the user and also written to
                    // the log.
                    model.ApiMessage = new Models.ViewModels.ApiMessage { Title = "Error could not save", Message = response.Exception.ToString() };
                    model.ApiState = Models.ViewModels.ApiState.Error;

                    Log.LogError("Error could not save system parameter", response.Exception);
                }
                else
                {
                    model.ApiMessage = new Models.ViewModels.ApiMessage { Title = "Saved" };
                    model.ApiState = Models.ViewModels.ApiState.OK;
                }
            }
            else
            {
                // When the service is offline nothing is sent, and the posted parameter is not put
                // back into the model.
                model.ApiMessage = new Models.ViewModels.ApiMessage { Message = "Error the Update service is not online" };
                model.ApiState = Models.ViewModels.ApiState.Error;
            }

            // Set ViewModel data
            model.CustomerName = CustomerName;
            model.Environment = Environment;

            return View(model);
        }
        #endregion // System Parameter

        #region Diagnostics
        /// <summary>
        /// Downloads a diagnostics package, allowed only for the logging and monitoring service
        /// artifacts. Any exception inside, including those thrown deliberately, ends in a redirect
        /// to the error page rather than propagating.
        /// </summary>
        [HttpGet]
        [ActionName("DiagnosticsDownload")]
        public ActionResult DiagnosticsDownload(string artifactName, string CustomerName, string Environment)
        {
            try
            {
                Helpers.AppJsonHelper helper = new Helpers.AppJsonHelper(ConfigurationManager.AppSettings["AppConfigurationFile"]);

                Installation installation = helper.GetInstallation(CustomerName, Environment);

                // Any other name, including null, skips this block and falls through to the error
                // redirect below.
                if (artifactName == Models.UpdaterConstants.LoggingServiceArtifactName || artifactName == Models.UpdaterConstants.MonitoringServiceArtifactName)
                {
                    ApiConnectionManager apiConnectionManager = new ApiConnectionManager(installation.DatabaseInstallation.ServiceAddress, "00000000-0000-0000-0000-000000000000");

                    bool isAlive = apiConnectionManager.IsAlive();

                    if (isAlive)
                    {
                        // Get Artifacts
                        Helpers.SystemParametersHelper.ProductArtifactsPath.Database = installation.DatabaseInstallation.Database;
                        // The artifact list is stored in the database as a system parameter. Its
                        // Database is set to this installation's before the parameter object is
                        // posted.
                        ApiResponse response = apiConnectionManager.PostAction("SystemParametersGet", Helpers.SystemParametersHelper.ProductArtifactsPath);
                        ApiCollection apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);

                        if (response.Exception != null)
                        {
                            throw new NotImplementedException(string.Format("Got error from IM Update Service '{0}'", response.Exception.Message), response.Exception);
                        }

                        ArtifactCollection artifacts = new ArtifactCollection();

                        // The parameter's string value is parsed into the collection from which
                        // the requested artifact is picked by name.
                        artifacts.ImportArtifacts(apiCollection.ToObject<string>());

                        // Download Artifact
                        VALRITO.Models.Generic.File.Transfer transfer = Helpers.ArtifactHelper.GetDiagnosticsDownload(apiConnectionManager, artifacts.GetArtifact(artifactName));

                        // Return stream for download
                        return File(VALRITO.Libraries.Common.Generic.Streams.Decompress(new MemoryStream(transfer.Content)), transfer.ContentType, transfer.Name);
                    }
                    else
                    {
                        // The error page gets an empty code here, unlike the "500" used for the
                        // other two failures in this action.
                        var errorApi = new VALRITO.Models.Generic.Api.Collection_Json.Error();
                        errorApi.Code = String.Empty;
                        errorApi.Title = "No connection to IM Update Service";
                        errorApi.Message = String.Format("Could not reach IM Update Service on address '{0}'", installation.DatabaseInstallation.ServiceAddress);

                        // Redirect to error page
                        return Redirect(Url.Action("Index", "Error", new
                        {
                            errorCode = errorApi.Code,
                            message = "No connection to IM Update Service",
                            helpText = HttpUtility.UrlEncode(errorApi.Message),
                            logError = true
                        }));
                    }

                }

                // Reached only for artifact names other than the logging and monitoring services.
                var errorOther = new VALRITO.Models.Generic.Api.Collection_Json.Error();
                errorOther.Code = "500";
                errorOther.Message = "";

                return Redirect(Url.Action("Index", "Error", new
                {
                    errorCode = errorOther.Code,
                    message = "Can only download for Logging and Monitoring Service",
                    helpText = HttpUtility.UrlEncode(errorOther.Message),
                    logError = true
                }));
            }
            catch (Exception ex)
            {
                // Catches failures from loading the installation, calling the service, parsing the
                // artifacts and decompressing alike. The page text lists likely causes and carries
                // the exception message in helpText.
                var errorEx = new VALRITO.Models.Generic.Api.Collection_Json.Error();
                errorEx.Code = "500";
                errorEx.Message = ex.Message;

                return Redirect(Url.Action("Index", "Error", new
                {
                    errorCode = errorEx.Code,
                    ex = ex,
                    message = "The diagnostics could not be downloaded. There are multiple reasons why not the diagnostics could be loaded. - Old service version\r\n" +
                        "- Timeout after 120 seconds\r\n" +
                        "- Service is down :(",
                    helpText = HttpUtility.UrlEncode(errorEx.Message),
                    logError = true
                }));
            }
        }
        #endregion
    }
}
