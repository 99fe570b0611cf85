using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;

using Microsoft.Web.Administration;

using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common;
using VALRITO.Libraries.Common.Windows.Security;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using VALRITO.Models.Generic.Api;
using VALRITO.Models.Generic.Api.Collection_Json;
using VALRITO.Models.Generic.Artifacts;
using VALRITO.Models.Generic.File;

using IM.Libraries.Contracts.ServiceContracts;
using IM.Libraries.ServiceApi;
using IM.Libraries.ServiceApi.Models;
using IM.Libraries.Sql.DacPackageDeployer;
using IM.Libraries.Utils;
using IM.Service.UpdateService;
using IM.Service.UpdateService.Contracts;
using IM.Service.UpdateService.Helpers;
using CYNOVIK.Service.UpdateService.Helpers;

using Newtonsoft.Json;
using VALRITO.Models.Update;
using VALRITO.Models.Update.Base;
using VALRITO.Models.Update.Types;
using VALRITO.Models.Update.Upload;
using Account = VALRITO.Models.Update.Account;
using Environment = System.Environment;
using System.Security.Principal;
using VALRITO.Models.Update.IM.Config;

namespace IM.Service.UpdateService
{
    /// <summary>
    /// Implement the Service API
    /// </summary>
    public class ServiceApi : ServiceApiBase, IUpdateServiceContract
    {
        #region Variables

        /// <summary>
        /// The Service Settings
        /// </summary>
        IServiceSettings _settings;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="version">The service version</param>
        /// <param name="apiConnection">The api connection</param>
        /// <param name="currentUser">The user login to the service</param>
        /// <param name="settings">The log settings</param>
        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(Core))
        {
            // The base constructor receives settings by ref and may assign to it, so this line
            // stores whatever the base left there. The same field is later passed by ref to
            // DatabaseHelper and Log4NetLogger, so a callee that assigns a new instance replaces
            // it for every later call on this object.
            _settings = settings;
        }
        #endregion

        #region Database
        /// <summary>
        /// Gets all informations about a Database
        /// <para>HTTP POST database</para>
        /// </summary>
        /// <param name="database">Database</param>
        /// <returns></returns>
        public ApiCollection DatabaseAllInformations(Database database)
        {
            // Validation only rejects bad input; the real work is
            // DatabaseHelper.GetAllInformation. Everything inside this try, including validation,
            // is covered by the catch at the end, so a helper exception reaches the client as a
            // 500 reply and not as a thrown WCF fault.
            try
            {
                LogDebug("Start DatabaseAllInformations");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseAllInformations Response_Unauthorized");
                    // IsAuthenticated is checked before the body is looked at, so an anonymous
                    // call with a null or malformed body still gets the unauthorized reply and not
                    // a 400.
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                // A null body ends the request at once, because every later check reads its
                // properties.
                if (database == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'database'", Message = "The string parameter 'database' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Server and Name are both examined before the reply is chosen, so one request can
                // record several problems. Whichever is missing, the client receives the same 400
                // with the fixed "Missing parameter" text.
                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'Server'", Message = "The database parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(database.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'Name'", Message = "The database parameter 'Name' must be set" });
                }

                // Any recorded problem, one or several, ends the request here with a single 400
                // reply.
                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                var message = string.Empty;
                // The account is optional. When it is present, IsValid must pass, and the message
                // it returns through out is placed inside the 400 text so the client sees why. A
                // null account skips the test.
                if (database.Account != null && !database.Account.IsValid(out message))
                {
                    return Response_BadRequest(
                        "400",
                        "Account is not valid",
                        string.Format("The Account is not valid error '{0}'", message));
                }

                // The whole request object, account included, goes to the helper; this method
                // opens no impersonation scope for the call.
                List<ArtifactInformation> allInfo = DatabaseHelper.GetAllInformation(database);

                // Create ApiCollection
                Collection collection = new Collection();
                // Each ArtifactInformation becomes the Data of one Item, in the order the helper
                // returned them. An empty list still produces a 200 reply whose collection has no
                // items.
                collection.Items = new List<Item>();

                foreach (var item in allInfo)
                {
                    collection.Items.Add(
                        new Item
                        {
                            Data = item,
                        });
                }

                LogDebug("DatabaseAllInformations Response_Ok_WithEtag list");
                // The same collection-building pattern is used by every list endpoint in this
                // class: a Collection whose Items each carry one model object, passed to
                // Response_Ok_WithEtag.
                var response = Response_Ok_WithEtag(collection);

                return response;
            }
            catch (Exception ex)
            {
                LogError("DatabaseAllInformations Response_Exception", ex);
                // The exception is logged with its details first, then converted with code "500",
                // so failures such as an unreachable SQL Server come back as an error reply.
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Test Database Connection
        /// <para>HTTP POST database</para>
        /// </summary>
        public ApiCollection DatabaseTestConnection(Database database)
        {
            // Success means that DatabaseHelper.TestConnection returned without throwing. The true
            // in the reply is a constant, and a failed connection is reported by the catch block
            // as 500, never as false.
            try
            {
                LogDebug("Start DatabaseTestConnection");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseTestConnection Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    // Only Server is required for a connection test; unlike
                    // DatabaseAllInformations, Name is not checked, so the request can address the
                    // server without naming a database.
                    LogInformation("DatabaseTestConnection Response_BadRequest The database parameter 'Server' is missing");

                     return Response_BadRequest(
                         "400",
                         "Missing parameter",
                         "The database parameter 'Server' must be set!");
                }

                // Test valid account
                var message = string.Empty;
                // The account check happens after the field checks, so a request with both a
                // missing Server and a bad account gets the missing-parameter reply.
                if (database.Account != null && !database.Account.IsValid(out message))
                {
                    return Response_BadRequest(
                        "400",
                        "Account is not valid",
                        string.Format("The Account is not valid error '{0}'", message));
                }

                // Any value the helper might return is not used; getting past this call is what
                // counts as success.
                DatabaseHelper.TestConnection(database);

                LogDebug("DatabaseTestConnection Response_Ok_WithEtag true");
                // CreateCollection_SingleOk wraps one value as the only item of a collection; the
                // boolean, string and model endpoints in this class all reply through it.
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(true));

                return response;
            }
            catch (Exception ex)
            {
                LogError("DatabaseTestConnection Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Get the Database default data path from Database (Server@Path)
        /// <para>HTTP POST database</para>
        /// </summary>
        public ApiCollection DatabaseDefaultDataPath(Database database)
        {
            // Asks DatabaseHelper.DefaultDataPath for the server's default data path and returns
            // it as one string item. Validation matches DatabaseTestConnection, so only Server is
            // required and the database Name is ignored.
            try
            {
                LogDebug("Start DatabaseDefaultDataPath");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseDefaultDataPath Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    LogInformation("DatabaseDefaultDataPath Response_BadRequest The database parameter 'Server' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The database parameter 'Server' must be set!");
                }

                // Test valid account
                var message = string.Empty;
                if (database.Account != null && !database.Account.IsValid(out message))
                {
                    return Response_BadRequest(
                        "400",
                        "Account is not valid",
                        string.Format("The Account is not valid error '{0}'", message));
                }

                // The path is passed on exactly as the helper reports it. It is not checked for
                // existence here, nor turned into a network form as the path endpoints do.
                var path = DatabaseHelper.DefaultDataPath(database);

                LogDebug(string.Format("DatabaseDefaultDataPath Response_Ok_WithEtag {0}", path));
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(path));

                return response;
            }
            catch (Exception ex)
            {
                LogError("DatabaseDefaultDataPath Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Get the Database default log path from Database (Server@Path)
        /// <para>HTTP POST database</para>
        /// </summary>
        public ApiCollection DatabaseDefaultLogPath(Database database)
        {
            // Same flow as DatabaseDefaultDataPath, but the value comes from
            // DatabaseHelper.DefaultLogPath; the two are separate calls so a client can fill both
            // path fields independently.
            try
            {
                LogDebug("Start DatabaseDefaultLogPath");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseDefaultLogPath Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    LogInformation("DatabaseDefaultLogPath Response_BadRequest The database parameter 'Server' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The database parameter 'Server' must be set!");
                }

                // Test valid account
                var message = string.Empty;
                if (database.Account != null && !database.Account.IsValid(out message))
                {
                    return Response_BadRequest(
                        "400",
                        "Account is not valid",
                        string.Format("The Account is not valid error '{0}'", message));
                }

                // Whatever the helper returns, an empty string included, becomes a 200 reply;
                // unlike DatabaseServerVersion, a blank value does not turn into 404.
                var path = DatabaseHelper.DefaultLogPath(database);

                LogDebug(string.Format("DatabaseDefaultLogPath Response_Ok_WithEtag {0}", path));
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(path));

                return response;
            }
            catch (Exception ex)
            {
                LogError("DatabaseDefaultLogPath Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Test if Database Exists (Server@Database)
        /// <para>HTTP POST database</para>
        /// </summary>
        public ApiCollection DatabaseExists(Database database)
        {
            // Answers whether a database called Name exists on Server. Both answers are 200
            // replies carrying true or false, so a client must read the item; only failures while
            // checking produce 500.
            try
            {
                LogDebug("Start DatabaseExists");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseExists Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                List<Error> badRequestErrors = new List<Error>();

                if (database == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'database'", Message = "The string parameter 'database' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'Server'", Message = "The database parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(database.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'Name'", Message = "The database parameter 'Name' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                var message = string.Empty;
                if (database.Account != null && !database.Account.IsValid(out message))
                {
                    return Response_BadRequest(
                        "400",
                        "Account is not valid",
                        string.Format("The Account is not valid error '{0}'", message));
                }

                // _settings goes by ref, so the helper works with the shared settings instance and
                // could also replace it for this object.
                var exists = DatabaseHelper.Exists(database, ref _settings);
                // The two branches differ only in the boolean placed in the reply and in the debug
                // text.
                if (exists)
                {
                    LogDebug("DatabaseExists Response_Ok_WithEtag true");
                    var response = Response_Ok_WithEtag(CreateCollection_SingleOk(true));

                    return response;
                }
                else
                {
                    LogDebug("DatabaseExists Response_Ok_WithEtag false");
                    var response = Response_Ok_WithEtag(CreateCollection_SingleOk(false));

                    return response;
                }
            }
            catch (Exception ex)
            {
                LogError("DatabaseExists Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Test if Database Default path Exists (Server@DefaultPath)
        /// <para>HTTP POST database</para>
        /// </summary>
        public ApiCollection DatabaseDefaultPathExists(Database database)
        {
            // Tests a folder on the database server rather than a database. Server is required
            // together with DefaultPath or DefaultPathLog, and the whole request, both paths
            // included, is handed to DatabaseHelper.PathExists.
            try
            {
                LogDebug("Start DatabaseExists");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseExists Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                if (database == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'database'", Message = "The string parameter 'database' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'Server'", Message = "The database parameter 'Server' must be set" });
                }

                // The pair passes when at least one value is non-blank; only when both are blank
                // is the request refused.
                if (string.IsNullOrWhiteSpace(database.DefaultPath) && string.IsNullOrWhiteSpace(database.DefaultPathLog))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'DefaultPath' or 'DefaultPathLog'", Message = "The database parameter 'DefaultPath' or 'DefaultPathLog' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                var message = string.Empty;
                if (database.Account != null && !database.Account.IsValid(out message))
                {
                    return Response_BadRequest(
                        "400",
                        "Account is not valid",
                        string.Format("The Account is not valid error '{0}'", message));
                }

                // GetSqlServerPaths reuses this helper by building a Database whose DefaultPath
                // holds the folder under test. This endpoint and that method share the same notion
                // of "exists".
                var exists = DatabaseHelper.PathExists(database, ref _settings);
                if (exists)
                {
                    LogDebug("DatabaseExists Response_Ok_WithEtag true");
                    var response = Response_Ok_WithEtag(CreateCollection_SingleOk(true));

                    return response;
                }
                else
                {
                    LogDebug("DatabaseExists Response_Ok_WithEtag false");
                    var response = Response_Ok_WithEtag(CreateCollection_SingleOk(false));

                    return response;
                }
            }
            catch (Exception ex)
            {
                LogError("DatabaseExists Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion

        #region Files/Paths
        /// <summary>
        /// Gets a auto complete suggestion of paths on sql server
        /// <para>HTTP POST serverPath</para>
        /// </summary>
        public ApiCollection SqlServerPath(ServerPath serverPath)
        {
            // Offers folder suggestions as seen through the database helpers for a given server.
            // After validation it runs GetSqlServerPaths, inside an interactive impersonation
            // scope when an account is supplied, and returns that method's reply unchanged.
            try
            {
                LogDebug("Start SqlServerPath");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("SqlServerPath Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // The same validate-then-reply pattern as the database endpoints: a null body
                // returns at once, and then Server and Path are both required.
                List<Error> badRequestErrors = new List<Error>();

                if (serverPath == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'serverPath'", Message = "The string parameter 'serverPath' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(serverPath.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(serverPath.Path))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Path'", Message = "The string parameter 'Path' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                if (serverPath.Account != null)
                {
                    var message = string.Empty;
                    // An invalid account stops the request before any logon is attempted, so bad
                    // credentials never reach Impersonation.WithAccountv2.
                    if (!serverPath.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }
                }

                ApiCollection response;
                // The same GetSqlServerPaths call is made in both branches; the only difference is
                // whether it runs inside an impersonation scope.
                if (serverPath.Account == null)
                {
                    response = GetSqlServerPaths(serverPath);
                }
                else
                {
                    // The using block disposes the object returned by Impersonation.WithAccountv2
                    // when GetSqlServerPaths returns or throws, so that object lives exactly as
                    // long as the listing call.
                    using (Impersonation.WithAccountv2(serverPath.Account.Name, serverPath.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        // WindowsIdentity.GetCurrent().Name is logged inside the scope, so the log
                        // shows which Windows identity the thread carries while the listing runs.
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        response = GetSqlServerPaths(serverPath);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("SqlServerPath Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Builds the folder suggestions in three cases. On a local server whose drive root cannot
        /// be found, it offers the fixed drives. On a local server whose root exists, it lists the
        /// subfolders of the path, or of its parent when the path itself is missing. On a remote
        /// server, it lists subfolders only when the share root answers. Every probe and listing
        /// goes through DatabaseHelper with a Database built from the request.
        /// </summary>
        private ApiCollection GetSqlServerPaths(ServerPath serverPath)
        {
            // This Database is built before the drive-letter repair below, so its DefaultPath
            // keeps the path exactly as the client sent it, until the parent fallback may
            // overwrite it.
            Database database = new Database { Account = serverPath.Account, DefaultPath = serverPath.Path, Server = serverPath.Server };

            Collection collection = new Collection();
            collection.Items = new List<Item>();

            // ServiceHelper.IsServerLocalhost decides between drive-letter handling and
            // network-path handling for the rest of the method.
            bool local = ServiceHelper.IsServerLocalhost(serverPath.Server);
            if (local)
            {
                // try find path rot directory to be sure it's avaiable
                bool exists;
                try
                {
                    // Repairs a drive-relative form. For "D:data", ix is 1, the length 6 is at
                    // least ix + 2 = 3, and the next character is 'd', so a backslash is inserted
                    // and the result is "D:\data". A bare "D:" has length 2, below 3, and is left
                    // alone. A path without a colon gives ix = -1 and is not touched.
                    int ix = serverPath.Path.IndexOf(':');
                    if (ix != -1 && serverPath.Path.Length >= ix + 2 && !(serverPath.Path[ix + 1] == '\\'))
                    {
                        serverPath.Path = serverPath.Path.Insert(ix + 1, "\\");
                    }

                    // For "D:\data\x", Path.GetPathRoot yields "D:\". Only the root is probed
                    // first, so a wrong drive letter leads to the drive list and not to an empty
                    // folder list.
                    var pathroot = Path.GetPathRoot(serverPath.Path);
                    var pathRootdatabase = new Database { Account = serverPath.Account, DefaultPath = pathroot, Server = serverPath.Server };
                    exists = DatabaseHelper.PathExists(pathRootdatabase, ref _settings);
                }
                catch
                {
                    // Any exception from the repair or the root probe, such as an illegal path
                    // character, counts as a missing root and leads to the drive list.
                    exists = false;
                }

                // If path root directory not exists use local format
                if (!exists)
                {
                    // List all local drives
                    var paths = DatabaseHelper.GetFixedDrives(database, ref _settings);
                    
                    // Items from DatabaseHelper.GetFixedDrives are added as they come; they are
                    // not filtered against the text the client typed.
                    foreach (var drive in paths)
                    {
                        var item = new Item
                        {
                            Data = drive,
                        };

                        collection.Items.Add(item);
                    }
                }
                else
                {
                    // try find path directories it's available
                    try
                    {
                        // With the root present, the full path is probed next; an error while
                        // probing counts as not found.
                        exists = DatabaseHelper.PathExists(database, ref _settings);
                    }
                    catch
                    {
                        exists = false;
                    }

                    // If directory not available list the directories of the parent
                    if (!exists)
                    {
                        // A path that does not exist is treated as partly typed, and its parent is
                        // listed instead, so "D:\dat" lists the folders of "D:\".
                        // Directory.GetParent only works on the path text and does not check the
                        // disk.
                        var pathDown = Directory.GetParent(serverPath.Path);
                        database.DefaultPath = pathDown.FullName;
                    }

                    // local format / exists
                    var directories = DatabaseHelper.GetDirectories(database, ref _settings);
                    // DatabaseHelper.GetDirectories lists database.DefaultPath, which is either
                    // the path as sent or, after the fallback, the parent of the repaired path.
                    foreach (var dir in directories)
                    {
                        var item = new Item
                        {
                            Data = dir,
                        };

                        collection.Items.Add(item);
                    }
                }
            }
            else
            {
                // convert network path
                bool exists;
                // On a remote server, a path with a drive letter is replaced by
                // StringHelper.ConvertToNetworkPath of its root only. "D:\data\x" therefore keeps
                // only its drive part, and the deeper folders are dropped before the probe.
                if (serverPath.Path.Contains(':'))
                {
                    serverPath.Path = StringHelper.ConvertToNetworkPath(serverPath.Server, Path.GetPathRoot(serverPath.Path));
                }

                // try find path root directory to be sure it's avaiable
                try
                {
                    // For a UNC path such as \\srv\share\dir, Path.GetPathRoot yields \\srv\share,
                    // so the probe checks the share, not the folder.
                    var pathroot = Path.GetPathRoot(serverPath.Path); // UNC
                    var pathRootdatabase = new Database { Account = serverPath.Account, DefaultPath = pathroot, Server = serverPath.Server };
                    exists = DatabaseHelper.PathExists(pathRootdatabase, ref _settings);

                    // When the share root exists, the listing uses database, whose DefaultPath
                    // still holds the path as the client sent it, not the converted one.
                    if (exists)
                    {
                        // list all directories
                        var directories = DatabaseHelper.GetDirectories(database, ref _settings);
                        foreach (var dir in directories)
                        {
                            var item = new Item
                            {
                                Data = dir,
                            };

                            collection.Items.Add(item);
                        }
                    }
                }
                catch
                {
                    // A failed probe or listing leaves the collection empty, so the caller still
                    // receives a 200 reply with no items.
                    exists = false;
                }
            }

            LogDebug("SqlServerPath Response_Ok_WithEtag");
            // The reply is built here, which means it is created inside the caller's impersonation
            // scope when one is open.
            var response = Response_Ok_WithEtag(collection);

            return response;
        }

        /// <summary>
        /// Gets a list of installed system parameters
        /// </summary>
        public ApiCollection DatabaseCheckRequirements(Database database)
        {
            // Uses DatabaseHelper.IsRequirementsFulfilled to check that the server has the linked
            // server the deployment needs. A pass is 200 with true; a miss is 404 whose text names
            // the server reported through missingServer.
            try
            {
                LogDebug("Start DatabaseCheckRequirements");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseCheckRequirements Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (database == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'database'", Message = "The string parameter 'database' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Only Server is required; Name is not checked because the requirement concerns
                // the server.
                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'server'", Message = "The string parameter 'server' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

				// A fresh Log4NetLogger over the shared settings is created for each request and
				// handed to the helper, so the helper's progress is written through the same
				// settings as the rest of the service.
				var logger = new Log4NetLogger(ref _settings);

                string missingServer = string.Empty;
                bool IsRequirementsFulfilled;
                if (database.Account == null)
                {
                    // Without an account, the helper runs under whatever identity this method was
                    // called with.
                    IsRequirementsFulfilled = DatabaseHelper.IsRequirementsFulfilled(database, out missingServer, logger);
                }
                else
                {
                    var message = string.Empty;
                    // With an account, IsValid must pass first; its message is shown to the client
                    // inside the 400 text.
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    // After a valid account check, the same helper call is made without an
                    // impersonation scope; the account reaches the helper only as part of
                    // database.
                    IsRequirementsFulfilled = DatabaseHelper.IsRequirementsFulfilled(database, out missingServer, logger);
                }

                if (IsRequirementsFulfilled)
                {
                    // True is returned only when the helper says every requirement holds.
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
                }
                else
                {
                    // The out argument replaces the initial empty string, so the 404 text carries
                    // whatever name the helper placed in missingServer.
                    return Response_NotFound("404", "Missing linked server", string.Format("Requirements are not fulfilled the linked server '{0}' is missing", missingServer));
                }
            }
            catch (Exception ex)
            {
                LogError("DatabaseCheckRequirements Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Gets a list of installed system parameters
        /// </summary>
        public ApiCollection DatabaseCheckRequirementsBizTalk(Database database)
        {
            // Same contract as DatabaseCheckRequirements but calls IsRequirementsFulfilledBizTalk.
            // It passes no logger, and when an account is supplied the check runs inside an
            // interactive impersonation scope.
            try
            {
                LogDebug("Start DatabaseCheckRequirementsBizTalk");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseCheckRequirementsBizTalk Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (database == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'database'", Message = "The string parameter 'database' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'server'", Message = "The string parameter 'server' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // missingServer receives the helper's out value in both branches, before it is
                // read in the 404 text.
                string missingServer = string.Empty;
                bool IsRequirementsFulfilled;
                if (database.Account == null)
                {
                    IsRequirementsFulfilled = DatabaseHelper.IsRequirementsFulfilledBizTalk(database, out missingServer);
                }
                else
                {
                    var message = string.Empty;
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    // The account is validated before the scope is opened, so an invalid account
                    // never attempts a logon.
                    using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        IsRequirementsFulfilled = DatabaseHelper.IsRequirementsFulfilledBizTalk(database, out missingServer);
                    }
                }

                // A fulfilled requirement gives 200 true; otherwise the 404 names the missing
                // linked server reported by the helper.
                if (IsRequirementsFulfilled)
                {
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
                }
                else
                {
                    return Response_NotFound("404", "Missing linked server", string.Format("Requirements are not fulfilled the linked server '{0}' is missing", missingServer));
                }
            }
            catch (Exception ex)
            {
                LogError("DatabaseCheckRequirementsBizTalk Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Setup Linked Server
        /// </summary>
        public ApiCollection DatabaseSetLinkedServerLocalhost(Database database)
        {
            // Calls DatabaseHelper.SetLinkedServer with a target built from "localhost" plus the
            // instance named in the request's Server. Success is 200 with true, and any failure
            // reaches the client as 500 through the catch.
            try
            {
                LogDebug("Start DatabaseSetLinkedServerLocalhost");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseSetLinkedServerLocalhost Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                // Only Server is required here; Name and the path fields are not examined.
                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'server'", Message = "The string parameter 'server' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // ServerInstance is assigned from a string literal, so the type accepts strings
                // through a conversion. The target starts as plain "localhost".
                ServerInstance server = "localhost";
                // When GetInstance yields a non-blank instance name, say "SQL2", the target
                // becomes localhost\SQL2. A Server with no instance part keeps plain "localhost".
                if (!string.IsNullOrWhiteSpace(database.Server.GetInstance()))
                {
                    server = string.Format(@"localhost\{0}", database.Server.GetInstance());
                }

                if (database.Account == null)
                {
                    // Without an account, the helper runs under the identity this method was
                    // called with.
                    DatabaseHelper.SetLinkedServer(database, server);
                }
                else
                {
                    var message = string.Empty;
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    // With a valid account, the linked-server change runs inside an interactive
                    // impersonation scope for that account.
                    using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        DatabaseHelper.SetLinkedServer(database, server);
                    }
                }

                // The reply carries a constant true; the helper reports failure only by throwing.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
            }
            catch (Exception ex)
            {
                LogError("Response_Exception DatabaseSetLinkedServerLocalhost", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Setup Linked Server
        /// </summary>
        public ApiCollection DatabaseSetLinkedServerBizTalk(Database database)
        {
            // Calls DatabaseHelper.SetLinkedServerBizTalk with the request as it stands; no target
            // is computed here, unlike the localhost variant.
            try
            {
                LogDebug("Start DatabaseSetLinkedServerBizTalk");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseSetLinkedServerBizTalk Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'server'", Message = "The string parameter 'server' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // The null-account branch runs the helper directly, and the other branch validates
                // the account and then opens an interactive scope, as the localhost variant does.
                if (database.Account == null)
                {
                    DatabaseHelper.SetLinkedServerBizTalk(database);
                }
                else
                {
                    var message = string.Empty;
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        DatabaseHelper.SetLinkedServerBizTalk(database);
                    }
                }

                // As with the localhost variant, reaching this line means the helper did not
                // throw.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
            }
            catch (Exception ex)
            {
                LogError("Response_Exception DatabaseSetLinkedServerBizTalk", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion

        #region SqlServer
        /// <summary>
        /// Get the SQL server version from server  (Server@Database)
        /// <para>HTTP POST database</para>
        /// </summary>
        public ApiCollection DatabaseServerVersion(Database database)
        {
            // Reads the SQL Server version through IMDatabase.GetSqlServerVersion over a
            // connection to the master database. A blank answer becomes 404; anything else is
            // returned as one string item.
            try
            {
                LogDebug("Start DatabaseServerVersion");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseServerVersion Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                // Only Server is needed; the connection always opens master, whatever Name says.
                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'server'", Message = "The string parameter 'server' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                string version;
                if (database.Account == null)
                {
                    // Trusted_Connection=True selects Windows authentication, so SQL Server sees
                    // the Windows identity of the current thread. The account branch therefore
                    // wraps the same string in impersonation instead of putting credentials in it.
                    // Server is inserted verbatim, so instance and port forms such as "DB01\INST"
                    // or "DB01,1433" reach the client library unchanged.
                    version = IMDatabase.GetSqlServerVersion(string.Format("Server={0};Database=master;Trusted_Connection=True;", database.Server));
                }
                else
                {
                    var message = string.Empty;
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        // Inside the interactive scope, the identical connection string is used;
                        // only the thread identity differs.
                        version = IMDatabase.GetSqlServerVersion(string.Format("Server={0};Database=master;Trusted_Connection=True;", database.Server));
                    }
                }

                // A null, empty or whitespace-only answer is treated as no version and becomes the
                // 404 below.
                if (!string.IsNullOrWhiteSpace(version))
                {
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(version));
                }
                else
                {
                    return Response_NotFound("404", "Could not get the server version of the SQL server", string.Format("Could not get the server version of the SQL server '{0}'", database.Server));
                }
            }
            catch (Exception ex)
            {
                LogError("Response_Exception DatabaseServerVersion", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion

        #region DacPack
        /// <summary>
        /// Upload dacpac file to service for later deployment
        /// <para>HTTP POST dacPacFile</para>
        /// </summary>
        /// <param name="dacPacFile">drPacFile</param>
        /// <returns></returns>
        public ApiCollection DatabaseUpload(DacPacFile dacPacFile)
        {
            try
            {
                LogDebug("Start DatabaseUpload");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseUpload Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                List<Error> badRequestErrors = new List<Error>();

                // A null body ends the request at once; the later checks read its Version,
                // Filename and File.
                if (dacPacFile == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'dacPacFile'", Message = "The string parameter 'dacPacFile' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Version may be any object. Its ToString text becomes a folder name, so blank
                // text is refused just like null.
                if (dacPacFile.Version == null || string.IsNullOrWhiteSpace(dacPacFile.Version.ToString()))
                {
                    badRequestErrors.Add(new Error { Title = "Missing dacPacFile parameter 'Version'", Message = "The string parameter 'Version' must be set" });
                }

                if (string.IsNullOrWhiteSpace(dacPacFile.Filename))
                {
                    badRequestErrors.Add(new Error { Title = "Missing dacPacFile parameter 'Filename'", Message = "The string parameter 'Filename' must be set" });
                }

                // File holds the Base64 payload; an empty payload is refused, so zero-byte uploads
                // cannot be stored.
                if (string.IsNullOrWhiteSpace(dacPacFile.File))
                {
                    badRequestErrors.Add(new Error { Title = "Missing dacPacFile parameter 'File'", Message = "The string parameter 'File' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Get base folder
                var baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // Path.Combine keeps only the last rooted part, so a Filename such as
                // "C:\x.dacpac" would discard the upload folder. The containment check that
                // follows refuses that case, as well as ".." segments.
                var filePath = Path.Combine(baseFolder, "upload", dacPacFile.Version.ToString(), dacPacFile.Filename);

                // The version folder, not the upload folder, is the boundary, so a file name
                // cannot reach another version's folder.
                if (!IsPathInsideFolder(Path.Combine(baseFolder, "upload", dacPacFile.Version.ToString()), filePath))
                {
                    return Response_BadRequest(
                        "400",
                        "Invalid parameter",
                        "The dacPacFile parameter 'Filename' must be a file name inside the upload folder!");
                }

                // Creates upload first and then the version folder. Directory.CreateDirectory
                // would create missing parents on its own and does nothing for a folder that
                // already exists.
                if (!Directory.Exists(Path.Combine(baseFolder, "upload")))
                {
                    Directory.CreateDirectory(Path.Combine(baseFolder, "upload"));
                }

                if (!Directory.Exists(Path.Combine(baseFolder, "upload", dacPacFile.Version.ToString())))
                {
                    Directory.CreateDirectory(Path.Combine(baseFolder, "upload", dacPacFile.Version.ToString()));
                }

                // Convert.FromBase64String throws FormatException for text that is not Base64,
                // which the catch turns into 500. WriteAllBytes replaces any file already stored
                // under the same version and name.
                File.WriteAllBytes(filePath, Convert.FromBase64String(dacPacFile.File));
                LogDebug(string.Format("File uploaded : {0}", filePath));

                // The reply is a constant true once the write has finished.
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(true));

                return response;
            }
            catch (Exception ex)
            {
                LogError("DatabaseUpload Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Create new database
        /// <para>HTTP POST database</para>
        /// </summary>
        /// <param name="database">Database</param>
        /// <returns></returns>
        public ApiCollection DatabaseCreate(Database database)
        {
            // Creates a database from a package uploaded earlier. It requires Version, Server and
            // Name, refuses when the database already exists, requires the linked-server check to
            // pass, and then hands off to InstallDatabase.
            try
            {
                LogDebug("Start DatabaseCreate");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseTestConnection Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                if (database == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'database'", Message = "The string parameter 'database' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Version is needed because it names the upload subfolder that InstallDatabase
                // reads the package from.
                if (database.Version == null || string.IsNullOrWhiteSpace(database.Version.ToString()))
                {
                    badRequestErrors.Add(new Error { Title = "Missing database parameter 'Version'", Message = "The string parameter 'Version' must be set" });
                }

                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing database parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(database.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing database parameter 'Name'", Message = "The string parameter 'Name' must be set" });
                }
                
                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // An existing database is refused with 500 and a hint to use PUT. This check and
                // the requirement check run before the account is validated and outside any
                // impersonation.
                if (DatabaseHelper.Exists(database, ref _settings))
                {
                    return Response_InternalServerError("500", "Database already exists", "Cannot create new database. Database already exists. Use HTTP PUT to update an existing database");
                }

                ApiCollection response;
                // One logger instance serves both the requirement check and the install, so both
                // write through the same settings.
                var logger = new Log4NetLogger(ref _settings);

                // For local internal sql test missing linked server
                LogDebug("CheckForLinkedServer");
                string missingServer;
                // A missing linked server stops the request before anything is deployed, with a
                // 404 that names it.
                if (!DatabaseHelper.IsRequirementsFulfilled(database, out missingServer, logger))
                {
                    return Response_NotFound("404", "Missing linked server", string.Format("Requirements are not fulfilled the linked server '{0}' is missing", missingServer));
                }

                // Both branches end in InstallDatabase. The account branch only adds the validity
                // test; InstallDatabase itself opens an impersonation scope only for the cleanup
                // after a failed deploy.
                if (database.Account == null)
                {
                    response = InstallDatabase(database, logger);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    response = InstallDatabase(database, logger);
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Update database
        /// <para>HTTP POST database</para>
        /// </summary>
        /// <param name="database">Database</param>
        /// <returns></returns>
        public ApiCollection DatabaseUpdate(Database database)
        {
            // Counterpart of DatabaseCreate for an existing database. The database must already
            // exist, otherwise a 500 tells the caller to use POST. The work goes to
            // UpdateDatabase, which deploys only when the stored version is older than the
            // requested one.
            try
            {
                LogDebug("Start DatabaseUpdate");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseTestConnection Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                if (database == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'database'", Message = "The string parameter 'database' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (database.Version == null || string.IsNullOrWhiteSpace(database.Version.ToString()))
                {
                    badRequestErrors.Add(new Error { Title = "Missing database parameter 'Version'", Message = "The string parameter 'Version' must be set" });
                }

                if (string.IsNullOrWhiteSpace(database.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing database parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(database.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing database parameter 'Name'", Message = "The string parameter 'Name' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }


                // The existence check runs before the account is validated, under the identity
                // this method was called with.
                if (!DatabaseHelper.Exists(database, ref _settings))
                {
                    return Response_InternalServerError("500", "Database is missing", "Cannot update database. Database dose not exist. Use HTTP POST to create an database");
                }

                // The logger is created only after the existence check passes and is shared by the
                // requirement check and UpdateDatabase.
                var logger = new Log4NetLogger(ref _settings);

                // For local internal sql test missing linked server
                string missingServer;
                // Updates have the same linked-server requirement as creation and stop with 404
                // when it is not met.
                if (!DatabaseHelper.IsRequirementsFulfilled(database, out missingServer, logger))
                {
                    return Response_NotFound("404", "Missing linked server", string.Format("Requirements are not fulfilled the linked server '{0}' is missing", missingServer));
                }

                ApiCollection response;
                if (database.Account == null)
                {
                    // Both branches call UpdateDatabase; the account only decides whether IsValid
                    // must pass first.
                    response = UpdateDatabase(database, logger);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    response = UpdateDatabase(database, logger);
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Install an new database from upload du / dacpac file
        /// </summary>
        /// <param name="database">Database information</param>
        /// <param name="l4nl">Log4NetLogger</param>
        /// <returns>The result of the installation</returns>
        private ApiCollection InstallDatabase(Database database, VALRITO.Libraries.Service.Loggers.Log4NetLogger l4nl)
        {
            // Get base folder
            var baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The package is expected where DatabaseUpload stored it: upload\<Version>\<Filename>.
            // Here Filename comes from the Database request, not from the upload call.
            var filePath = Path.Combine(baseFolder, "upload", database.Version.ToString(), database.Filename);

            // The containment check is repeated because this method builds its own path from
            // request fields that DatabaseCreate did not check for "..".
            if (!IsPathInsideFolder(Path.Combine(baseFolder, "upload", database.Version.ToString()), filePath))
            {
                return Response_BadRequest(
                    "400",
                    "Invalid parameter",
                    "The database parameter 'Filename' must be a file name inside the upload folder!");
            }

            LogDebug("Start DeployDatabase");

            // Install database
            string log;
            // DeployDatabase reports success as a bool and returns its output text through log.
            // The text is logged on success and becomes the error message on failure.
            if (DatabaseHelper.DeployDatabase(database, filePath, out log, l4nl))
            {
                LogInformation(string.Format("Created database\r\n{0}", log));
                return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
            }
            else
            {
                LogError(string.Format("Failed to create database\r\n{0}", log));

                // After a failed deploy, the database is dropped with IMDatabase.Delete, as the
                // request's account when one is given, so a later DatabaseCreate does not find a
                // leftover database and refuse it.
                try
                {
                    // Remove database
                    if (database.Account == null)
                    {
                        // Without an account, the delete runs under the identity this method was
                        // called with.
                        IMDatabase.Delete(database.Name, database.Server);
                    }
                    else
                    {
                        using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                        {
                            // Inside the scope, the debug line goes through the logger passed in,
                            // not through the base LogDebug.
                            l4nl.LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                            IMDatabase.Delete(database.Name, database.Server);
                        }
                    }
                }
                catch (Exception exInner)
                {
                    // A failed cleanup is only logged; the reply still reports the deploy failure
                    // and not the cleanup error.
                    LogError("Could not remove created database", exInner);
                }

                // Return error
                return Response_InternalServerError("500", "Failed to create/install database", log);
            }
        }
        /// <summary>
        /// Update an existing database with new upload du / dacpac file
        /// </summary>
        /// <param name="database">Database information</param>
        /// <param name="l4nl">Log4NetLogger</param>
        /// <returns>The result of the update</returns>
        private ApiCollection UpdateDatabase(Database database, VALRITO.Libraries.Service.Loggers.Log4NetLogger l4nl)
        {
            // Get base folder
            var baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The package path is built the same way as in InstallDatabase, from Version and
            // Filename of the request.
            var filePath = Path.Combine(baseFolder, "upload", database.Version.ToString(), database.Filename);

            if (!IsPathInsideFolder(Path.Combine(baseFolder, "upload", database.Version.ToString()), filePath))
            {
                return Response_BadRequest(
                    "400",
                    "Invalid parameter",
                    "The database parameter 'Filename' must be a file name inside the upload folder!");
            }

            string log;

            // Test uploaded database VS deployed database
            var deployedVersion = DatabaseHelper.GetVersionOfDeployedDacPac(database, l4nl);
            // The deployed version is read from the target database before anything changes; both
            // versions are logged for tracing.
            LogDebug(string.Format("Version of deployed IMConfig : {0}", deployedVersion.ToString()));
            LogDebug(string.Format("Version of uploaded IMConfig : {0}", database.Version.ToString()));
            // Only an older deployed version triggers a deploy. Deployed 1.2 against requested 1.3
            // deploys. Deployed 1.3 or 1.4 against 1.3 returns 200 true without touching the
            // database, so repeating an update is harmless.
            if (deployedVersion < database.Version)
            {
                LogDebug("Start to update IMConfig");
                // Update database
                if (DatabaseHelper.DeployDatabase(database, filePath, out log, l4nl))
                {
                    // A successful deploy returns here. A failed one leaves the if and falls
                    // through to the 500 reply, which carries the deploy output in log.
                    LogDebug(string.Format("Updated database\r\n{0}", log));
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
                }
            }
            else
            {
                LogDebug("No need to update IMConfig");
                // Being equal or newer counts as success; the client cannot tell from the reply
                // whether a deploy happened.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
            }

            // Return error
            LogError(string.Format("Failed to update database\r\n{0}", log));
            return Response_InternalServerError("500", "Failed to update database", log);
        }
        #endregion

        #region SQLPackage
        /// <summary>
        /// Get the Sql Package file from path on a server
        /// <para>HTTP GET</para>
        /// </summary>
        public ApiCollection FindSqlPackage(string server)
        {
            // Finds SqlPackage.exe for the host of a server string. The instance part is cut off
            // first because the search is made per host, and a name that refers to this machine
            // becomes "localhost".
            try
            {
                LogDebug("Start FindSqlPackage");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DatabaseTestConnection Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                if (string.IsNullOrWhiteSpace(server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'server'", Message = "The string parameter 'server' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Cutt away eventual instance from server string
                var csv = server.Split('\\').ToList().First();

                // Check if it is a local instance
                bool localhost = ServiceHelper.IsServerLocalhost(csv);
                // "SQL01\PROD" becomes "SQL01" after the split. If IsServerLocalhost says SQL01 is
                // this machine, "localhost" is searched instead. A string without a backslash
                // stays whole, because Split then returns one element.
                if (localhost)
                {
                    csv = "localhost";
                }

                // The second argument is passed to IMDatabase.FindSqlPackage as it stands. A blank
                // result is reported as 404, not as an empty success.
                var path = IMDatabase.FindSqlPackage(csv, 200);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    LogDebug(string.Format("SQL Package path: {0}", path));
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(path));
                }

                LogDebug(string.Format("The file SqlPackage.exe was not found on the server '{0}'", csv));
                return Response_NotFound("404", "Missing SQL package", string.Format("The file SqlPackage.exe was not found on the server '{0}'", csv));
            }
            catch (Exception ex)
            {
                LogError("FindSqlPackage Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion

        #region Account
        /// <summary>
        /// Test service account
        /// <para>HTTP POST VALRITO.Models.Update.Account</para>
        /// </summary>
        /// <param name="account">VALRITO.Models.Update.Account</param>
        /// <returns></returns>
        public ApiCollection TestAccount(VALRITO.Models.Update.Account account)
        {
            // Tries a Windows logon for the given name and password with the interactive logon
            // type and reports the outcome. Nothing runs under that account afterwards.
            try
            {
                LogDebug("Start TestAccount");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("TestAccount Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (account == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'account'", Message = "The string parameter 'account' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Both Name and Password must be non-blank, so a blank password is refused before
                // any logon is tried.
                if (string.IsNullOrWhiteSpace(account.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing account parameter 'Name'", Message = "The string parameter 'Name' must be set" });
                }

                if (string.IsNullOrWhiteSpace(account.Password))
                {
                    badRequestErrors.Add(new Error { Title = "Missing account parameter 'Password'", Message = "The string parameter 'Password' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // A result of 0 is the success case; any other value is treated as an error code
                // and passed to Win32Exception below.
                var result = Impersonation.TestAccount(account.Name, account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE);
                if (result == 0)
                {
                    LogDebug("TestAccount Response_Ok_WithEtag true");
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
                }
                else
                {
                    // Win32Exception(int) looks up the system message text for that Win32 error
                    // code. The code itself goes into the slot where other failures put "500", so
                    // clients see the numeric logon error.
                    Win32Exception exception = new Win32Exception(result);
                    return Response_InternalServerError(result.ToString(), "Failed to login with account", exception.Message);
                }
            }
            catch (Exception ex)
            {
                LogError("TestAccount Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion

        #region Upload

        /// <summary>
        /// Upload zip file to service for later upload
        /// <para>HTTP POST dacPacFile</para>
        /// </summary>
        /// <param name="zipFile">UploadModelRaw</param>
        /// <returns></returns>
        public ApiCollection Upload(ZipFile zipFile)
        {
            // Zip counterpart of DatabaseUpload, with the same validation, the same containment
            // rule and the same upload\<Version>\<Filename> target. WebApplicationInstall,
            // WebApplicationUpdate, InstallWindowsService and UpdateWindowsService later read
            // their packages from there.
            try
            {
                LogDebug("Start Upload");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("Upload Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                List<Error> badRequestErrors = new List<Error>();

                if (zipFile == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'dacPacFile'", Message = "The string parameter 'dacPacFile' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (zipFile.Version == null || string.IsNullOrWhiteSpace(zipFile.Version.ToString()))
                {
                    badRequestErrors.Add(new Error { Title = "Missing dacPacFile parameter 'Version'", Message = "The string parameter 'Version' must be set" });
                }

                if (string.IsNullOrWhiteSpace(zipFile.Filename))
                {
                    badRequestErrors.Add(new Error { Title = "Missing dacPacFile parameter 'Filename'", Message = "The string parameter 'Filename' must be set" });
                }

                if (string.IsNullOrWhiteSpace(zipFile.File))
                {
                    badRequestErrors.Add(new Error { Title = "Missing dacPacFile parameter 'File'", Message = "The string parameter 'File' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Get base folder
                var baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                var filePath = Path.Combine(baseFolder, "upload", zipFile.Version.ToString(), zipFile.Filename);

                // The same version-folder boundary as DatabaseUpload; a Filename holding "..\" or
                // a rooted path is refused with 400.
                if (!IsPathInsideFolder(Path.Combine(baseFolder, "upload", zipFile.Version.ToString()), filePath))
                {
                    return Response_BadRequest(
                        "400",
                        "Invalid parameter",
                        "The dacPacFile parameter 'Filename' must be a file name inside the upload folder!");
                }

                if (!Directory.Exists(Path.Combine(baseFolder, "upload")))
                {
                    Directory.CreateDirectory(Path.Combine(baseFolder, "upload"));
                }

                if (!Directory.Exists(Path.Combine(baseFolder, "upload", zipFile.Version.ToString())))
                {
                    Directory.CreateDirectory(Path.Combine(baseFolder, "upload", zipFile.Version.ToString()));
                }

                // The decoded bytes are written in one call, so the whole file is held in memory
                // twice, as Base64 text and as bytes, until the write completes.
                File.WriteAllBytes(filePath, Convert.FromBase64String(zipFile.File));
                // Clearing the parameter and calling GC.Collect lets that memory be reclaimed
                // right after the write, as far as nothing else still refers to the request
                // object.
                zipFile = null;
                GC.Collect();
                LogDebug(string.Format("File uploaded : {0}", filePath));

                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(true));

                return response;
            }
            catch (Exception ex)
            {
                LogError("Upload Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Tests if a file path resolves to a location below the given folder
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string filePath)
        {
            var folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fileFull = Path.GetFullPath(filePath);
            // Case is ignored because Windows paths are case-insensitive. A file path equal to the
            // folder itself fails, since it lacks the trailing separator.
            return fileFull.StartsWith(folderFull, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region Services
        #region Path
        /// <summary>
        /// Gets a auto complete suggestion of paths on a server
        /// <para>HTTP POST serverPath</para>
        /// </summary>
        public ApiCollection ServerPath(ServerPath serverPath)
        {
            // Works like SqlServerPath, but the probes and listings run in this service process
            // through Directory, DriveInfo and PathHelper instead of DatabaseHelper. Results
            // therefore reflect what this machine, or a share it can reach, sees.
            try
            {
                LogDebug("Start ServerPath");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServerPath Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (serverPath == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'serverPath'", Message = "The string parameter 'serverPath' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(serverPath.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(serverPath.Path))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Path'", Message = "The string parameter 'Path' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                if (serverPath.Account != null)
                {
                    var message = string.Empty;
                    // An invalid account stops the request before any logon is attempted.
                    if (!serverPath.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }
                }

                ApiCollection response;
                if (serverPath.Account == null)
                {
                    response = GetServerPaths(serverPath);
                }
                else
                {
                    // GetServerPaths, with all its file-system calls, runs inside this interactive
                    // scope when an account is given.
                    using (Impersonation.WithAccountv2(serverPath.Account.Name, serverPath.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        response = GetServerPaths(serverPath);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("ServerPath Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Builds folder suggestions from the file system this process sees. A missing or
        /// unreadable local drive root yields the list of fixed and network drives. An existing
        /// local root yields PathHelper's folder list for the path. A remote server yields that
        /// list only when its share root exists.
        /// </summary>
        private ApiCollection GetServerPaths(ServerPath serverPath)
        {
            Collection collection = new Collection();
            collection.Items = new List<Item>();

            bool local = ServiceHelper.IsServerLocalhost(serverPath.Server);
            if (local)
            {
                // try find path rot directory to be sure it's avaiable
                bool exists;
                try
                {
                    // Same drive-relative repair as in GetSqlServerPaths: "C:temp" becomes
                    // "C:\temp". The repaired text is written back into the request object that
                    // PathHelper.GetDirectories receives later.
                    int ix = serverPath.Path.IndexOf(':');
                    if (ix != -1 && serverPath.Path.Length >= ix + 2 && !(serverPath.Path[ix + 1] == '\\'))
                    {
                        serverPath.Path = serverPath.Path.Insert(ix + 1, "\\");
                    }

                    var pathroot = Path.GetPathRoot(serverPath.Path);
                    // Directory.Exists returns false rather than throwing for bad or inaccessible
                    // paths. Path.GetPathRoot returns an empty string for a relative path such as
                    // "temp", which also gives false and so the drive list.
                    exists = Directory.Exists(pathroot);
                }
                catch
                {
                    // Exceptions from GetPathRoot, for instance on illegal characters, also lead
                    // to the drive list.
                    exists = false;
                }

                // If path root directory not exists use local format
                if (!exists)
                {
                    // List all local drives
                    DriveInfo[] drives = DriveInfo.GetDrives();
                    // Only fixed and network drives are offered; optical, removable and RAM drives
                    // are skipped.
                    foreach (var drive in drives)
                    {
                        if (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Network)
                        {
                            // Sizes are bytes divided by 1073741824 (1024 × 1024 × 1024) and
                            // printed with two decimals, so 53687091200 free bytes show as "50.00
                            // GB". Value is the drive name, such as "C:\", which the client
                            // inserts.
                            var item = new Item
                            {
                                Data = new AutocompleteInformation
                                {
                                    Value = drive.Name,
                                    Description = string.Format("Volume label: {0}\r\nDrive type: {1}\r\nAvailable space: {2:0.00} GB\r\nTotal Size: {3:0.00} GB",
                                                                drive.VolumeLabel,
                                                                drive.DriveType,
                                                                (double)drive.TotalFreeSpace / 1073741824,
                                                                (double)drive.TotalSize / 1073741824)
                                }
                            };

                            collection.Items.Add(item);
                        }
                    }
                }
                else
                {
                    // local format / exists
                    var directories = PathHelper.GetDirectories(serverPath);
                    // No parent fallback is applied before this listing, unlike GetSqlServerPaths;
                    // PathHelper receives the whole request with the repaired path.
                    foreach (var dir in directories)
                    {
                        var item = new Item
                        {
                            Data = dir,
                        };

                        collection.Items.Add(item);
                    }
                }
            }
            else
            {
                // convert network path
                bool exists;
                if (serverPath.Path.Contains(':'))
                {
                    // The request's Path is overwritten with the network form of its drive root,
                    // which drops deeper folders, and that is the path PathHelper.GetDirectories
                    // receives.
                    serverPath.Path = StringHelper.ConvertToNetworkPath(serverPath.Server, Path.GetPathRoot(serverPath.Path));
                }

                // try find path root directory to be sure it's avaiable
                try
                {
                    var pathroot = Path.GetPathRoot(serverPath.Path); // UNC
                    // For a UNC path, Path.GetPathRoot yields \\server\share, so this probe checks
                    // the share as this process sees it.
                    exists = Directory.Exists(pathroot);

                    if (exists)
                    {
                        // list all directories
                        var directories = PathHelper.GetDirectories(serverPath);
                        foreach (var dir in directories)
                        {
                            var item = new Item
                            {
                                Data = dir,
                            };

                            collection.Items.Add(item);
                        }
                    }
                }
                catch
                {
                    // Exceptions from the probe or the listing are swallowed, and the reply is an
                    // empty 200 collection.
                    exists = false;
                }
            }

            LogDebug("ServerPath Response_Ok_WithEtag");
            var response = Response_Ok_WithEtag(collection);

            return response;
        }
        #endregion

        #region Artifacts
        /// <summary>
        /// Collect information about the artifact
        /// <para>HTTP POST Artifact</para>
        /// </summary>
        public ApiCollection ArtifactInformationGet(Artifact artifact)
        {
            // Asks the agent service described by artifact for its information object and returns
            // it unchanged as one item.
            try
            {
                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ArtifactInformationGet Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                // Only a null artifact is refused; its fields are left for ApiConnectionManager to
                // use.
                if (artifact == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'artifact'", Message = "The string parameter 'artifact' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Connect to agent service API
                var api = new ApiConnectionManager(artifact);
                // The manager is told to use default credentials; no account from the request is
                // applied to this outgoing call.
                api.UseDefaultCredentials = true;
                // Network or agent errors thrown by Information() become a 500 through the catch
                // below.
                VALRITO.Models.Generic.Artifacts.Information information = api.Information();

                return Response_Ok_WithEtag(CreateCollection_SingleOk(information));
            }
            catch (Exception ex)
            {
                LogError("ArtifactInformationGet Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion

        #region Diagnostics Download
        /// <summary>
        /// Collects a diagnostics zip file from the artifact
        /// <para>HTTP POST artifact</para>
        /// </summary>
        public ApiCollection DiagnosticsDownloadGet(Artifact artifact)
        {
            // Relays the agent's DiagnosticsDownload action. The agent's reply body is parsed as
            // an ApiCollection, its payload is converted to a Transfer, and that Transfer is
            // wrapped in a new collection for this service's reply.
            try
            {
                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("DiagnosticsDownloadGet Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (artifact == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'artifact'", Message = "The string parameter 'artifact' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Handle request push the EndpointServiceExt to http404 because of missing the allowedGetParameters to default value TRUE
                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Connect to agent service API
                var api = new ApiConnectionManager(artifact) { UseDefaultCredentials = true };
                // Only Body of the agent's response is read from here on.
                VALRITO.Libraries.Api.ApiResponse response = api.GetAction("DiagnosticsDownload");
                // JsonConvert.DeserializeObject throws on malformed JSON, which the catch below
                // turns into a 500 reply.
                var apiCollection = JsonConvert.DeserializeObject<ApiCollection>(response.Body);
                // ToObject<Transfer> takes the payload out of the agent's collection, so the
                // client receives the Transfer as this service's single item and not as a nested
                // collection.
                Transfer transfer = apiCollection.ToObject<Transfer>();

                return Response_Ok_WithEtag(CreateCollection_SingleOk(transfer));
            }
            catch (Exception ex)
            {
                LogError("DiagnosticsDownloadGet Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion
        #endregion

        #region LogAgentSources
        /// <summary>
        /// Gets a list of installed log agent sources
        /// <para>HTTP GET</para>
        /// </summary>
        public ApiCollection LogAgentSourcesGetAll(VALRITO.Models.Update.Types.Database database)
        {
            // Reads every log agent source through LogAgentSourcesHelper.GetValues, using the
            // connection string the Database model builds for itself, and lists them as items.
            // With an account, the read runs inside an interactive impersonation scope.
            try
            {
                LogDebug("Start LogAgentSourcesGetAll");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("LogAgentSourcesGetAll Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Only a null Database is refused here; server and name are whatever
                // GetConnectionString makes of them.
                if (database == null)
                {
                    LogInformation("LogAgentSourcesGetAll Response_BadRequest The LogAgentSource parameter 'Database' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The LogAgentSource parameter 'Database' must be set!");
                }

                List<LogAgentSource> logAgentSources;
                if (database.Account == null)
                {
                    // GetConnectionString belongs to the Database model; the string it builds is
                    // the one the helper opens.
                    logAgentSources = LogAgentSourcesHelper.GetValues(database.GetConnectionString());
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        // Inside the scope, the same connection string is used, so it must rely on
                        // the Windows identity for the login to change.
                        logAgentSources = LogAgentSourcesHelper.GetValues(database.GetConnectionString());
                    }
                }

                Collection collection = new Collection();
                collection.Items = new List<Item>();

                // Each source becomes one item in the helper's order; no rows gives an empty 200
                // collection.
                foreach (var logAgentSource in logAgentSources)
                {
                    var item = new Item
                    {
                        Data = logAgentSource,
                    };

                    collection.Items.Add(item);
                }
                
                LogDebug("LogAgentSourcesGetAll Response_Ok_WithEtag");
                var response = Response_Ok_WithEtag(collection);

                return response;
            }
            catch (Exception ex)
            {
                LogError("LogAgentSourcesGetAll Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Gets a installed IM log agent source
        /// <para>HTTP GET databaseconnectionstring/</para>
        /// </summary>
        public ApiCollection LogAgentSourceGet(LogAgentSource LogAgentSource)
        {
            // Fetches one log agent source from the database named inside the posted object. The
            // whole posted object goes to the helper, which uses it together with the connection
            // string.
            try
            {
                LogDebug("Start GetLogAgentSource");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("GetLogAgentSource Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Database is required because it supplies both the connection string and the
                // optional account.
                if (LogAgentSource.Database == null)
                {
                    LogInformation("GetLogAgentSource Response_BadRequest The LogAgentSource parameter 'Database' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The LogAgentSource parameter 'Database' must be set!");
                }

                // Any non-null LogAgentSourceId passes this check; its value is not inspected
                // here.
                if (LogAgentSource.LogAgentSourceId == null)
                {
                    LogInformation("GetLogAgentSource Response_BadRequest The LogAgentSource parameter 'LogAgentSourceId' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The LogAgentSource parameter 'LogAgentSourceId' must be set!");
                }

                LogAgentSource logAgentSource;
                if (LogAgentSource.Database.Account == null)
                {
                    // Without an account, the lookup runs under the identity this method was
                    // called with.
                    logAgentSource = LogAgentSourcesHelper.GetValue(LogAgentSource.Database.GetConnectionString(), LogAgentSource);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!LogAgentSource.Database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(LogAgentSource.Database.Account.Name, LogAgentSource.Database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        // With a valid account, the lookup runs inside an interactive
                        // impersonation scope for that account.
                        logAgentSource = LogAgentSourcesHelper.GetValue(LogAgentSource.Database.GetConnectionString(), LogAgentSource);
                    }
                }

                LogDebug("GetLogAgentSource Response_Ok_WithEtag true");
                // Whatever the helper returns, null included, is wrapped in a 200 reply.
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(logAgentSource));

                return response;
            }
            catch (Exception ex)
            {
                LogError("GetLogAgentSource Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Save information about an IM log agent source
        /// <para>HTTP POST VALRITO.Models.Update.IM.Config.LogAgentSource</para>
        /// </summary>
        public ApiCollection LogAgentSourceSet(LogAgentSource LogAgentSource)
        {
            // Saves the posted log agent source with LogAgentSourcesHelper.Save and replies with
            // the object the helper returns, not with the posted one.
            try
            {
                LogDebug("Start GetLogAgentSource");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("GetLogAgentSource Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Only Database is checked before saving; LogAgentSourceId may be null here,
                // unlike in LogAgentSourceGet.
                if (LogAgentSource.Database == null)
                {
                    LogInformation("GetLogAgentSource Response_BadRequest The LogAgentSource parameter 'Database' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The LogAgentSource parameter 'Database' must be set!");
                }

                LogAgentSource logAgentSource;
                if (LogAgentSource.Database.Account == null)
                {
                    // The same posted object supplies both the connection string and the values to
                    // save.
                    logAgentSource = LogAgentSourcesHelper.Save(LogAgentSource.Database.GetConnectionString(), LogAgentSource);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!LogAgentSource.Database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(LogAgentSource.Database.Account.Name, LogAgentSource.Database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        logAgentSource = LogAgentSourcesHelper.Save(LogAgentSource.Database.GetConnectionString(), LogAgentSource);
                    }
                }

                LogDebug("GetLogAgentSource Response_Ok_WithEtag true");
                // The saved object is returned as one item with 200; failures in Save reach the
                // client as 500.
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(logAgentSource));

                return response;
            }
            catch (Exception ex)
            {
                LogError("GetLogAgentSource Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion

        #region WebApplication
        /// <summary>
        /// Test connection to IIS server
        /// <para>HTTP POST WebApplication</para>
        /// </summary>
        public ApiCollection IISTestConnection(WebApplication application)
        {
            // Reports whether IISHelper.TestConnection can reach IIS on the named server. True and
            // false are both 200 replies; only exceptions become 500.
            try
            {
                LogDebug("Start ServiceServerConnection");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServiceServerConnection Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (application == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'application'", Message = "The string parameter 'application' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Only Server is required for the connection test; site and pool fields are
                // ignored.
                if (string.IsNullOrWhiteSpace(application.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                if (application.Account != null)
                {
                    var message = string.Empty;
                    if (!application.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }
                }

                bool state;
                if (application.Account == null)
                {
                    state = IISHelper.TestConnection(application);
                }
                else
                {
                    // The IIS and Windows-service endpoints open their scope with
                    // LOGON32_LOGON_NEW_CREDENTIALS, while the database and path endpoints use the
                    // interactive type. In Win32 LogonUser terms, that type applies the supplied
                    // credentials to outbound network connections while local access keeps the
                    // caller's identity.
                    using (Impersonation.WithAccountv2(application.Account.Name, application.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        state = IISHelper.TestConnection(application);
                    }
                }

                // A false result is still a 200 reply, so a client has to read the item to know
                // the outcome.
                if (state)
                {
                    LogDebug("ServiceServerConnection Response_Ok_WithEtag true");
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
                }
                else
                {
                    LogDebug("ServiceServerConnection Response_Ok_WithEtag false");
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(false));
                }
            }
            catch (Exception ex)
            {
                LogError("ServiceServerConnection Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Gets a auto complete suggestion of IIS Web Sites
        /// <para>HTTP POST WebApplication</para>
        /// </summary>
        public ApiCollection WebApplicationSearchSite(WebApplication application)
        {
            // Offers IIS site names on a server as suggestions. It requires Server and a
            // WebSite.Name search text, then lets GetWebSites build the list, inside a
            // NEW_CREDENTIALS impersonation scope when an account is given.
            try
            {
                LogDebug("Start WebApplicationSearchSite");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("WebApplicationSearchSite Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (application == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'application'", Message = "The string parameter 'application' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(application.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                // WebSite must exist and have a non-blank Name. A single character is accepted
                // here, but GetWebSites filters only on two or more.
                if (application.WebSite == null || string.IsNullOrWhiteSpace(application.WebSite.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'WebSite.Name'", Message = "The string parameter 'WebSite.Name' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                if (application.Account != null)
                {
                    var message = string.Empty;
                    if (!application.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }
                }

                ApiCollection response;
                if (application.Account == null)
                {
                    // Without an account, the site list is read under the identity this method was
                    // called with.
                    response = GetWebSites(application);
                }
                else
                {
                    using (Impersonation.WithAccountv2(application.Account.Name, application.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        response = GetWebSites(application);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("WebApplicationSearchSite Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Returns the matching IIS sites as autocomplete items. The full site list is read from a
        /// cache keyed by server and filled from IISAdministration.GetAllWebSites on a miss.
        /// </summary>
        private ApiCollection GetWebSites(WebApplication application)
        {
            Collection collection = new Collection();
            collection.Items = new List<Item>();

            // The key is a fixed prefix plus the server name, so each server has its own entry;
            // the cast expects a List<Site> under that key.
            VALRITO.Libraries.Api.Extentions.Cache cache = new VALRITO.Libraries.Api.Extentions.Cache();
            var webSites = (List<Site>)cache.Get("IMUpdateServiceGetAllWebSites" + application.Server);
            // On a miss, the list is fetched and stored with CachePriority.NotRemovable and the
            // value 5, both handled by the Cache class. Later calls that find the entry reuse the
            // stored list instead of asking IIS again.
            if (webSites == null)
            {
                IISAdministration server = new IISAdministration();
                webSites = server.GetAllWebSites(application.Server);
                cache.Add("IMUpdateServiceGetAllWebSites" + application.Server, webSites, VALRITO.Libraries.Api.Extentions.CachePriority.NotRemovable, 5);
            }

            foreach (Site site in webSites)
            {
                // Search text shorter than two characters lists every site. Longer text keeps only
                // names that start with it, compared case-sensitively under the current culture,
                // so "Def" matches "Default Web Site" but "def" does not.
                if (application.WebSite.Name.Length >= 2)
                {
                    if (!site.Name.StartsWith(application.WebSite.Name))
                    {
                        continue;
                    }
                }

                string bindings = string.Empty;

                // Bindings are joined as information(protocol); a site on "*:80:" over http and
                // "*:443:" over https gives "*:80:(http);*:443:(https);", with the trailing
                // semicolon.
                foreach (var binding in site.Bindings)
                {
                    bindings = string.Format(@"{0}{1}({2});", bindings, binding.BindingInformation, binding.Protocol);
                }

                // Value is the bare site name the client inserts; Description adds id, bindings
                // and the number of applications for display only.
                var item = new Item
                {
                    Data = new AutocompleteInformation { Value = site.Name, Description = string.Format("Id: {0}\r\nBindings: {1}\r\nNumber of Web Applications: {2}", site.Id, bindings, site.Applications.Count) }
                };

                collection.Items.Add(item);
            }

            LogDebug("WebApplicationSearchSite Response_Ok_WithEtag");
            var response = Response_Ok_WithEtag(collection);

            return response;
        }

        /// <summary>
        /// Gets a auto complete suggestion of IIS Web Applications
        /// <para>HTTP POST WebApplication</para>
        /// </summary>
        public ApiCollection WebApplicationSearchVirtualPath(WebApplication application)
        {
            // Offers virtual directories under the root application of a named IIS site as
            // suggestions. Validation matches the site search, and GetVirtualPaths does the
            // filtering.
            try
            {
                LogDebug("Start WebApplicationSearchSite");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("WebApplicationSearchSite Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (application == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'application'", Message = "The string parameter 'application' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(application.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (application.WebSite == null || string.IsNullOrWhiteSpace(application.WebSite.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'WebSite.Name'", Message = "The string parameter 'WebSite.Name' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                if (application.Account != null)
                {
                    var message = string.Empty;
                    if (!application.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }
                }

                ApiCollection response;
                if (application.Account == null)
                {
                    // Without an account, IIS is read under the identity this method was called
                    // with.
                    response = GetVirtualPaths(application);
                }
                else
                {
                    using (Impersonation.WithAccountv2(application.Account.Name, application.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        response = GetVirtualPaths(application);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("WebApplicationSearchSite Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Lists the virtual directories of the "/" application of the named site. When the typed
        /// VirtualPath has two or more characters, it keeps only paths that begin with it, and it
        /// returns the result sorted by path.
        /// </summary>
        private ApiCollection GetVirtualPaths(WebApplication application)
        {
            Collection collection = new Collection();
            collection.Items = new List<Item>();

            IISAdministration server = new IISAdministration();
            // Only the root application is read, so virtual directories of nested applications are
            // not offered; this list is not cached, unlike sites and pools.
            var webSites = server.GetWebSiteApplication(application.WebSite.Name, "/", application.Server); // get root VirtualPath

            foreach (VirtualDirectory dir in webSites.VirtualDirectories)
            {
                // IndexOf(...) == 0 is a prefix test, culture-sensitive and case-sensitive: "/ap"
                // keeps "/api" and "/app", while a one-character entry such as "/" lists
                // everything.
                if (application.VirtualPath.Length >= 2)
                {
                    if (dir.Path.IndexOf(application.VirtualPath) != 0)
                    {
                        continue;
                    }
                }

                // Value is the virtual path; Description shows the physical folder behind it.
                var item = new Item
                {
                    Data = new AutocompleteInformation { Value = dir.Path, Description = string.Format("PhysicalPath: {0}", dir.PhysicalPath) }
                };

                collection.Items.Add(item);
                // The list is sorted again after each addition with string.CompareTo on Value, so
                // the final order is ascending by path under the current culture.
                collection.Items.Sort((itm1, itm2) => ((AutocompleteInformation)itm1.Data).Value.CompareTo(((AutocompleteInformation)itm2.Data).Value));
            }

            LogDebug("WebApplicationSearchSite Response_Ok_WithEtag");
            var response = Response_Ok_WithEtag(collection);

            return response;
        }

        /// <summary>
        /// Gets a auto complete suggestion of IIS Web Application Pools
        /// <para>HTTP POST WebApplication</para>
        /// </summary>
        public ApiCollection WebApplicationSearchApplicationPool(WebApplication application)
        {
            // Offers IIS application pools on a server as suggestions; it needs Server and an
            // ApplicationPool.Name search text.
            try
            {
                LogDebug("Start WebApplicationSearchApplicationPool");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("WebApplicationSearchApplicationPool Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (application == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'application'", Message = "The string parameter 'application' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(application.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                // ApplicationPool and its Name must be set; the text becomes the search prefix
                // used by GetApplicationPools.
                if (application.ApplicationPool == null || string.IsNullOrWhiteSpace(application.ApplicationPool.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'WebSite.Name'", Message = "The string parameter 'WebSite.Name' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                if (application.Account != null)
                {
                    var message = string.Empty;
                    if (!application.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }
                }

                ApiCollection response;
                if (application.Account == null)
                {
                    response = GetApplicationPools(application);
                }
                else
                {
                    using (Impersonation.WithAccountv2(application.Account.Name, application.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        response = GetApplicationPools(application);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("WebApplicationSearchApplicationPool Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Builds the application pool list for a server from a per-server cache like the one in
        /// GetWebSites, under its own key prefix. It keeps the pools whose names start with the
        /// search text, ignoring case.
        /// </summary>
        private ApiCollection GetApplicationPools(WebApplication application)
        {
            LogDebug("Start GetApplicationPools");

            //Authentication required
            if (!IsAuthenticated())
            {
                LogInformation("WebApplicationSearchApplicationPool Response_Unauthorized");
                return Response_Unauthorized();
            }

            Collection collection = new Collection();
            collection.Items = new List<Item>();

            VALRITO.Libraries.Api.Extentions.Cache cache = new VALRITO.Libraries.Api.Extentions.Cache();
            // The cast expects a List<ApplicationPool> under this key; a miss returns null and
            // triggers the IIS read below.
            var applicationPools = (List<ApplicationPool>)cache.Get("IMUpdateServiceGetApplicationPools" + application.Server);
            if (applicationPools == null)
            {
                IISAdministration server = new IISAdministration();
                // Pools are read from IIS only on a cache miss and then stored with the same
                // priority and value as the site list.
                applicationPools = server.GetApplicationPools(application.Server);
                cache.Add("IMUpdateServiceGetApplicationPools" + application.Server, applicationPools, VALRITO.Libraries.Api.Extentions.CachePriority.NotRemovable, 5);
            }

            foreach (var pool in applicationPools)
            {
                if (application.ApplicationPool.Name.Length >= 2)
                {
                    // Both sides are lowered before IndexOf, so "de" and "DE" both match
                    // "DefaultAppPool". Text shorter than two characters lists every pool.
                    if (pool.Name.ToLower().IndexOf(application.ApplicationPool.Name.ToLower()) != 0)
                    {
                        continue;
                    }
                }

                // Description shows the pool's state, pipeline mode and 32-bit flag as their
                // ToString text.
                var item = new Item
                {
                    Data = new AutocompleteInformation { Value = pool.Name, Description = string.Format("Status: {0}\r\nManagedPipelineMode: {1}\r\n32-Bit Enable : {2}", pool.State.ToString(), pool.ManagedPipelineMode.ToString(), pool.Enable32BitAppOnWin64.ToString()) }
                };

                collection.Items.Add(item);
                // Re-sorting after each addition leaves the pools in ascending name order when the
                // loop ends.
                collection.Items.Sort((itm1, itm2) => ((AutocompleteInformation)itm1.Data).Value.CompareTo(((AutocompleteInformation)itm2.Data).Value));
            }

            LogDebug("WebApplicationSearchApplicationPool Response_Ok_WithEtag");
            var response = Response_Ok_WithEtag(collection);

            return response;
        }

        /// <summary>
        /// Install web/api/site
        /// <para>HTTP POST WebApplication</para>
        /// </summary>
        public ApiCollection WebApplicationInstall(WebApplication application)
        {
            // Installs a web application from an uploaded zip. It optionally confirms that its
            // database exists, resolves the install folder with GetInstallPath, and then unpacks
            // and configures through InternalWebApplicationInstall, inside a NEW_CREDENTIALS scope
            // when an account is given.
            LogDebug("Start WebApplicationInstall");

            //Authentication required
            if (!IsAuthenticated())
            {
                LogInformation("WebApplicationInstall Response_Unauthorized");
                return Response_Unauthorized();
            }

            // Authentication runs before this try, so only the install steps are covered by the
            // 500 handler.
            try
            {
                // Get base folder
                var baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                // Test database connection
                if (application.Database != null)
                {
                    // When the request names a database, it must already exist; otherwise the
                    // install is refused with 500 before any file is written.
                    LogDebug("Checking Database connection to");
                    if (!DatabaseHelper.Exists(application.Database, ref _settings))
                    {
                        return Response_InternalServerError("500", string.Format("The database '{0}' is missing on server '{1}'", application.Database.Name, application.Database.Server), "Cannot install");
                    }
                }

                ApiCollection response;
                // Version and Filename locate the zip that Upload stored earlier.
                var zipPath = Path.Combine(baseFolder, "upload", application.Version.ToString(), application.Filename);

                if (!IsPathInsideFolder(Path.Combine(baseFolder, "upload", application.Version.ToString()), zipPath))
                {
                    return Response_BadRequest(
                        "400",
                        "Invalid parameter",
                        "The application parameter 'Filename' must be a file name inside the upload folder!");
                }

                // GetInstallPath reports an unreachable root through its out parameter. A non-null
                // response there is returned at once, and installPath is not used.
                var installPath = GetInstallPath(application.Server, application.Path, out response);
                if (response != null)
                {
                    return response;
                }

                if (application.Account == null)
                {
                    // Without an account, files are unpacked and IIS is changed under the identity
                    // this method was called with.
                    InternalWebApplicationInstall(application, zipPath, installPath);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!application.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(application.Account.Name, application.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        // The whole install, unpacking included, runs inside the NEW_CREDENTIALS
                        // scope, so a network install path is reached with the supplied
                        // credentials.
                        InternalWebApplicationInstall(application, zipPath, installPath);
                    }
                }

                // Success is 200 with true; InternalWebApplicationInstall reports failure only by
                // throwing.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
            }
            catch (Exception ex)
            {
                LogError("WebApplicationInstall Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Update web/api/site
        /// <para>HTTP POST WebApplication</para>
        /// </summary>
        public ApiCollection WebApplicationUpdate(WebApplication application)
        {
            // Updates an installed web application in place and returns the name of the backup zip
            // it made. The flow matches WebApplicationInstall, except that backups go to <entry
            // assembly folder>\backup and the work is done by InternalWebApplicationUpdate.
            LogDebug("Start WebApplicationUpdate");

            //Authentication required
            if (!IsAuthenticated())
            {
                LogInformation("WebApplicationUpdate Response_Unauthorized");
                return Response_Unauthorized();
            }

            // Get base folder
            var baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            try
            {
                // Test database connection
                if (application.Database != null)
                {
                    LogDebug("Checking Database connection to");
                    // A named database that is missing stops the update before the backup is
                    // taken.
                    if (!DatabaseHelper.Exists(application.Database, ref _settings))
                    {
                        return Response_InternalServerError("500", string.Format("The database '{0}' is missing on server '{1}'", application.Database.Name, application.Database.Server), "Cannot install");
                    }
                }

                ApiCollection response;
                var zipPath = Path.Combine(baseFolder, "upload", application.Version.ToString(), application.Filename);

                if (!IsPathInsideFolder(Path.Combine(baseFolder, "upload", application.Version.ToString()), zipPath))
                {
                    return Response_BadRequest(
                        "400",
                        "Invalid parameter",
                        "The application parameter 'Filename' must be a file name inside the upload folder!");
                }

                var installPath = GetInstallPath(application.Server, application.Path, out response);
                // The backup folder is computed before the GetInstallPath result is checked, but
                // it is used only after that check has passed.
                var backupPath = Path.Combine(baseFolder, "backup");

                if (response != null)
                {
                    return response;
                }

                ApiCollection apiResponse;
                if (application.Account == null)
                {
                    apiResponse = InternalWebApplicationUpdate(application, zipPath, installPath, backupPath);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!application.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(application.Account.Name, application.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        apiResponse = InternalWebApplicationUpdate(application, zipPath, installPath, backupPath);
                    }
                }

                // The reply built by InternalWebApplicationUpdate, which holds the backup file
                // name, is returned unchanged.
                return apiResponse;
            }
            catch (Exception ex)
            {
                LogError("WebApplicationUpdate Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Get the web site/api URL
        /// <para>HTTP GET application</para>
        /// </summary>
        public ApiCollection WebApplicationGetUrl(WebApplication application)
        {
            // Returns the URL that IISAdministration.GetWebSiteURL composes for a site, virtual
            // path and folder with scheme "http". When the server is local, the machine name in
            // that URL is swapped for the host name the client used.
            try
            {
                LogDebug("Start WebApplicationGetUrl");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("WebApplicationGetUrl Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (application == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'application'", Message = "The string parameter 'application' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(application.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                // WebSite.Name is required because the URL is composed from the site's
                // configuration.
                if (application.WebSite == null || string.IsNullOrWhiteSpace(application.WebSite.Name))
                {
                    badRequestErrors.Add(new Error { Title = "Missing application parameter 'WebSite.Name'", Message = "The string parameter 'WebSite.Name' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                if (application.Account != null)
                {
                    var message = string.Empty;
                    if (!application.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }
                }

                // Get URL from remote server
                string siteUrl;
                if (application.Account == null)
                {
                    IISAdministration server = new IISAdministration();
                    // The scheme is always "http", whatever bindings the site has.
                    siteUrl = server.GetWebSiteURL(application.WebSite.Name, application.VirtualPath, application.Folder, application.Server, "http");
                }
                else
                {
                    using (Impersonation.WithAccountv2(application.Account.Name, application.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        IISAdministration server = new IISAdministration();
                        siteUrl = server.GetWebSiteURL(application.WebSite.Name, application.VirtualPath, application.Folder, application.Server, "http");
                    }
                }

                // If localhost return the host used in request
                bool local = ServiceHelper.IsServerLocalhost(application.Server);
                if (local)
                {
                    // WebOperationContext.Current is the WCF web context of this request;
                    // RequestUri.Host is the name the client used to reach this service.
                    string host = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Host;
                    // Only an exact, case-sensitive "://MACHINE/" segment is replaced. With
                    // machine name WEB01 and request host deploybox, "://WEB01/" becomes
                    // "://deploybox/". A URL with a port after the name, as in "://WEB01:8080/",
                    // or with the name in lower case stays unchanged.
                    if (siteUrl.Contains(String.Format(@"://{0}/", Environment.MachineName)))
                    {
                        siteUrl = siteUrl.Replace(String.Format(@"://{0}/", Environment.MachineName), String.Format(@"://{0}/", host));
                    }
                }

                LogDebug(String.Format("WebApplicationGetUrl Response_Ok_WithEtag {0}", siteUrl));
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(siteUrl));

                return response;
            }
            catch (Exception ex)
            {
                LogError("WebApplicationGetUrl Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Make files available to server IIS by unpacking the zip file to the install path and applying the configuration.
        /// </summary>
        /// <param name="application">VALRITO.Models.Update.Types.WebApplication</param>
        /// <param name="zipPath">Path to zip file</param>
        /// <param name="installPath">The root install path</param>
        public static void InternalWebApplicationInstall(WebApplication application, string zipPath, string installPath)
            {
            // Unpack
            FileHelper.UnpackZip(zipPath, installPath);

            // Update/Set web.config settings
            if (application.WebConfig.ConnectionStrings != null)
            {
            // Runs after the zip has been unpacked into installPath, so the configuration read
            // here is the one shipped in the package, found under installPath\Folder with the name
            // given by WebConfig.Filename. The method is static and returns nothing; failures
            // surface as exceptions for the caller to turn into a reply.
            var config = AppConfigHelper.GetAppConfiguration(installPath, application.Folder, application.WebConfig.Filename);
                // Connection strings are applied through the configuration object loaded once,
                // while app settings and endpoints below are written by file path, one call per
                // entry.
                foreach (VALRITO.Models.Update.AppSettings.ConnectionString cs in application.WebConfig.ConnectionStrings)
            {
                    AppConfigHelper.SetConnectionString(config, cs);
                }
            }

            // Each of the three settings lists is optional, and a null list is skipped; WebConfig
            // itself is read without a null test, so it must be present.
            if (application.WebConfig.AppSettings != null)
            {
                foreach (VALRITO.Models.Update.AppSettings.Add appSetting in application.WebConfig.AppSettings)
            {
                    AppConfigHelper.SetAppSetting(Path.Combine(installPath, application.Folder, application.WebConfig.Filename), appSetting);
                }
            }

            if (application.WebConfig.EndPoints != null)
            {
                foreach (VALRITO.Models.Update.AppSettings.EndPoint endpoint in application.WebConfig.EndPoints)
            {
                    AppConfigHelper.SetEndPoint(Path.Combine(installPath, application.Folder, application.WebConfig.Filename), endpoint);
                }
            }

            // Setup windows authentication and create website/app pool on localhost
            if (application.Server == "localhost")
            {
                // The site, application and pool are set up only when Server is exactly the string
                // "localhost". The comparison is ordinal and case-sensitive, so for any other
                // value this block makes no IIS changes, although the files and config changes are
                // still made.
                IISAdministration server = new IISAdministration();
                // CreateWebSite receives the root install folder, the application folder, the
                // folder name, the virtual path, the site and pool names and the server.
                server.CreateWebSite(installPath, Path.Combine(installPath, application.Folder), application.Folder, application.VirtualPath, application.WebSite.Name, application.ApplicationPool.Name, application.Server);

                if (application.WebConfig.Identity != null)
                {
                    // Identity handling has two modes: CreateOrUpdate sets authentication options
                    // through IISAdministration, and CreateOrUpdateRaw writes the identity
                    // settings into the config file as given. Any other action value does nothing
                    // here.
                    if (application.WebConfig.Identity.Action == VALRITO.Models.Update.AppSettings.SettingsAction.CreateOrUpdate)
                    {
                        string user = null;
                        string password = null;

                        // User and password are filled only when impersonation is switched on and
                        // an account is provided; otherwise both stay null.
                        if (application.WebConfig.Identity.Impersonate && application.WebConfig.Identity.Account != null)
                        {
                            user = application.WebConfig.Identity.Account.Name;
                            password = application.WebConfig.Identity.Account.Password;
                        }

                        string virtualPath = "";
                        // VirtualPath "/" with Folder "api" gives "/api"; VirtualPath "/tools"
                        // with the same folder gives "/tools/api".
                        if (application.VirtualPath != "/")
                        {
                            virtualPath = string.Format("{0}/{1}", application.VirtualPath, application.Folder);
                    }
                        else
                    {
                            virtualPath = string.Format("/{0}", application.Folder);
                    }

                        // SetAuthentication receives the Windows, anonymous, impersonation and
                        // encryption switches together with the config file path and the optional
                        // credentials.
                        server.SetAuthentication(
                            application.WebSite.Name,
                            virtualPath,
                            application.WebConfig.Identity.WindowsAuthentication,
                            application.WebConfig.Identity.AnonymousAuthentication,
                            application.WebConfig.Identity.Impersonate,
                            application.WebConfig.Identity.Encrypt,
                            Path.Combine(installPath, application.Folder, application.WebConfig.Filename),
                            user,
                            password,
                            application.Server);
                    }
                    else if (application.WebConfig.Identity.Action == VALRITO.Models.Update.AppSettings.SettingsAction.CreateOrUpdateRaw)
                {
                        // SetIdentity receives the config file path and the identity model as
                        // posted.
                        AppConfigHelper.SetIdentity(Path.Combine(installPath, application.Folder, application.WebConfig.Filename), application.WebConfig.Identity);
                    }
                }
            }
        }
        /// <summary>
        /// Make files available to server IIS by unpacking the zip file to the install path. Backup and delete old files first.
        /// </summary>
        /// <param name="application">VALRITO.Models.Update.Types.WebApplication</param>
        /// <param name="zipPath">Path to zip file</param>
        /// <param name="installPath">The root install path</param>
        /// <param name="backupPath">Path to backup before update</param>
        public ApiCollection InternalWebApplicationUpdate(WebApplication application, string zipPath, string installPath, string backupPath)
        {
            // The backup name is "backup", a UTC time in yyyy-MM-dd HHmmss form, and the uploaded
            // file name, separated by spaces. It is returned to the client so the zip can be found
            // in the backup folder.
            string backupFilename = string.Format("backup {0} {1}", DateTime.UtcNow.ToString("yyyy-MM-dd HHmmss"), application.Filename);

            // backup current
            FileHelper.PackZip(Path.Combine(installPath, application.Folder), backupFilename, backupPath);

            // Get current configuration values
            var config = AppConfigHelper.GetAppConfiguration(installPath, application.Folder, application.WebConfig.Filename);
            // The current connection strings, app settings, raw identity and raw services sections
            // are read before anything is removed. The new package's config replaces the file, and
            // these values are written back into it afterwards.
            var connectionstring = AppConfigHelper.GetConnectionString(config);
            // App settings are read from the file path, while connection strings were taken from
            // the loaded configuration object.
            var appsetting = AppConfigHelper.GetAppSetting(Path.Combine(installPath, application.Folder, application.WebConfig.Filename));
            // Identity and services are captured as raw sections and later written back whole, not
            // merged entry by entry.
            var identity = AppConfigHelper.GetIdentityRaw(Path.Combine(installPath, application.Folder, application.WebConfig.Filename));
            var services = AppConfigHelper.GetServicesRaw(Path.Combine(installPath, application.Folder, application.WebConfig.Filename));

            // Set offline
            FileHelper.SetOffline(Path.Combine(installPath, application.Folder));
            // Delete old files
            FileHelper.RemoveOldFiles(Path.Combine(installPath, application.Folder), true);

            // Unpack
            FileHelper.UnpackZip(zipPath, installPath);

            // Connection strings are restored only if the old file yielded any. The configuration
            // is reloaded first because the file on disk is now the one unpacked from the package.
            if (connectionstring != null)
            {
                // Update/Set web.config settings
                config = AppConfigHelper.GetAppConfiguration(installPath, application.Folder, application.WebConfig.Filename);
                foreach (VALRITO.Models.Update.AppSettings.ConnectionString cs in connectionstring)
                {
                    AppConfigHelper.SetConnectionString(config, cs);
                }
            }

            // Set values from before old update
            if (appsetting != null)
            {
                // Every old app setting is written over the new file, so values of the running
                // installation win over those shipped in the package.
                foreach (VALRITO.Models.Update.AppSettings.Add api in appsetting)
            {
                    AppConfigHelper.SetAppSetting(Path.Combine(installPath, application.Folder, application.WebConfig.Filename), api);
                }
            }
            // The old services section replaces the new one as a whole.
            if (services != null)
            {
                AppConfigHelper.SetServicesRaw(Path.Combine(installPath, application.Folder, application.WebConfig.Filename), services);
            }

            // The old identity section replaces the new one as a whole, so credentials configured
            // earlier survive the update.
            if (identity != null)
            {
                AppConfigHelper.SetIdentityRaw(Path.Combine(installPath, application.Folder, application.WebConfig.Filename), identity);
            }

            // Set online for the application
            FileHelper.SetOnline(Path.Combine(installPath, application.Folder));

            // SetOffline and SetOnline bracket the file swap. Any exception between them
            // propagates to WebApplicationUpdate, which turns it into a 500 reply.
            return Response_Ok_WithEtag(CreateCollection_SingleOk(backupFilename));
        }
        #endregion

        #region SystemParameters
        /// <summary>
        /// Gets a list of installed system parameters
        /// <para>HTTP GET databaseconnectionstring/</para>
        /// </summary>
        public ApiCollection SystemParametersGetAll(VALRITO.Models.Update.Types.Database database)
        {
            // Reads every system parameter through SystemParametersHelper.GetValues over the
            // connection string built by the Database model, and lists them as items; with an
            // account, the read runs inside an interactive impersonation scope.
            try
            {
                LogDebug("Start SystemParametersGetAll");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("SystemParametersGetAll Response_Unauthorized");
                    return Response_Unauthorized();
                }

                // Only a null Database is refused; the connection details come from its
                // GetConnectionString.
                if (database == null)
                {
                    LogInformation("SystemParametersGetAll Response_BadRequest The systemParameter parameter 'Database' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The systemParameter parameter 'Database' must be set!");
                }

                List<SystemParameter> systemParameters;
                if (database.Account == null)
                {
                    // Without an account, the read runs under the identity this method was called
                    // with.
                    systemParameters = SystemParametersHelper.GetValues(database.GetConnectionString());
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        systemParameters = SystemParametersHelper.GetValues(database.GetConnectionString());
                    }
                }

                Collection collection = new Collection();
                collection.Items = new List<Item>();

                // Each parameter becomes one item in the helper's order; none gives an empty 200
                // collection.
                foreach (var systemParameter in systemParameters)
                {
                    var item = new Item
                    {
                        Data = systemParameter,
                    };

                    collection.Items.Add(item);
                }
                
                LogDebug("SystemParametersGetAll Response_Ok_WithEtag");
                var response = Response_Ok_WithEtag(collection);

                return response;
            }
            catch (Exception ex)
            {
                LogError("SystemParametersGetAll Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Gets a installed IM system parameter
        /// <para>HTTP GET databaseconnectionstring/</para>
        /// </summary>
        public ApiCollection SystemParametersGet(SystemParameter systemParameter)
        {
            // Looks up the value of one system parameter by Key in the database named inside the
            // posted object, and returns the value as a single string item.
            try
            {
                LogDebug("Start GetSystemParameter");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("GetSystemParameter Response_Unauthorized");
                    return Response_Unauthorized();
                }

                if (systemParameter.Database == null)
                {
                    LogInformation("GetSystemParameter Response_BadRequest The systemParameter parameter 'Database' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The systemParameter parameter 'Database' must be set!");
                }

                // Key must be non-blank because it selects the parameter to read.
                if (string.IsNullOrWhiteSpace(systemParameter.Key))
                {
                    LogInformation("GetSystemParameter Response_BadRequest The systemParameter parameter 'Key' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The systemParameter parameter 'Key' must be set!");
                }

                string systemParameterValue;
                if (systemParameter.Database.Account == null)
                {
                    // The helper receives the whole posted object and returns only the value as a
                    // string.
                    systemParameterValue = SystemParametersHelper.GetValue(systemParameter.Database.GetConnectionString(), systemParameter);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!systemParameter.Database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(systemParameter.Database.Account.Name, systemParameter.Database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        systemParameterValue = SystemParametersHelper.GetValue(systemParameter.Database.GetConnectionString(), systemParameter);
                    }
                }

                LogDebug("GetSystemParameter Response_Ok_WithEtag true");
                // The value, empty or null included, is returned with 200; an unknown key is not
                // turned into 404 here.
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(systemParameterValue));

                return response;
            }
            catch (Exception ex)
            {
                LogError("GetSystemParameter Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Save information about an IM system parameter
        /// <para>HTTP POST VALRITO.Models.Update.IM.Config.SystemParameter</para>
        /// </summary>
        public ApiCollection SystemParametersSet(SystemParameter systemParameter)
        {
            // Stores one system parameter's Value by Key in the database named inside the posted
            // object, and replies with a constant true once the save returns.
            try
            {
                LogDebug("Start GetSystemParameter");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("GetSystemParameter Response_Unauthorized");
                    return Response_Unauthorized();
                }

                if (systemParameter.Database == null)
                {
                    LogInformation("GetSystemParameter Response_BadRequest The systemParameter parameter 'Database' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The systemParameter parameter 'Database' must be set!");
                }

                // Key must be non-blank; Value is passed on as given, so empty or null values
                // reach the helper.
                if (string.IsNullOrWhiteSpace(systemParameter.Key))
                {
                    LogInformation("GetSystemParameter Response_BadRequest The systemParameter parameter 'Key' is missing");

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The systemParameter parameter 'Key' must be set!");
                }

                if (systemParameter.Database.Account == null)
                {
                    // The posted object and its Value are passed as separate arguments.
                    SystemParametersHelper.Save(systemParameter.Database.GetConnectionString(), systemParameter, systemParameter.Value);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!systemParameter.Database.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(systemParameter.Database.Account.Name, systemParameter.Database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        SystemParametersHelper.Save(systemParameter.Database.GetConnectionString(), systemParameter, systemParameter.Value);
                    }
                }

                LogDebug("GetSystemParameter Response_Ok_WithEtag true");
                // The reply is a constant true; a failed save is reported as 500 through the
                // catch.
                var response = Response_Ok_WithEtag(CreateCollection_SingleOk(true));

                return response;
            }
            catch (Exception ex)
            {
                LogError("GetSystemParameter Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        #endregion

        #region WindowsService
        /// <summary>
        /// Test connection to Windows Service server
        /// <para>HTTP PUT VALRITO.Models.Update.Types.WindowsService</para>
        /// </summary>
        /// <param name="service">VALRITO.Models.Update.Types.WindowsService</param>
        /// <returns>true or false</returns>
        public ApiCollection ServiceServerConnection(WindowsService service)
        {
            // Reports whether ServiceHelper.ServerConnection can reach the service manager of the
            // named server. True and false are both 200 replies; only exceptions become 500.
            try
            {
                LogDebug("Start ServiceServerConnection");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServiceServerConnection Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (service == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'service'", Message = "The string parameter 'service' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Only Server is required here; ServiceName is not needed for a connection test.
                if (string.IsNullOrWhiteSpace(service.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Test valid account
                if (service.Account != null)
                {
                    var message = string.Empty;
                    if (!service.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }
                }

                bool state;
                if (service.Account == null)
                {
                    // Without an account, the check runs under the identity this method was called
                    // with.
                    state = ServiceHelper.ServerConnection(service);
                }
                else
                {
                    using (Impersonation.WithAccountv2(service.Account.Name, service.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        state = ServiceHelper.ServerConnection(service);
                    }
                }

                // The two branches differ only in the boolean and the debug text.
                if (state)
                {
                    LogDebug("ServiceServerConnection Response_Ok_WithEtag true");
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
                }
                else
                {
                    LogDebug("ServiceServerConnection Response_Ok_WithEtag false");
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(false));
                }
            }
            catch (Exception ex)
            {
                LogError("ServiceServerConnection Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }

        /// <summary>
        /// Start windows service
        /// <para>HTTP PUT WindowsService</para>
        /// <para>{"Server":"localhost", "ServiceName":"MyService"}</para>
        /// </summary>
        /// <param name="service">VALRITO.Models.Update.Types.WindowsService</param>
        /// <returns>True or false</returns>
        public ApiCollection ServiceStart(WindowsService service)
        {
            // Starts the named Windows service on the named server through ServiceHelper.Start,
            // inside a NEW_CREDENTIALS scope when an account is given, and returns the helper's
            // ExecutedActionMessage.
            try
            {
                LogDebug("Start ServiceStart");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServiceStart Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (service == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'service'", Message = "The string parameter 'service' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(service.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                // ServiceName is required in addition to Server, since the call targets one
                // service.
                if (string.IsNullOrWhiteSpace(service.ServiceName))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'ServiceName'", Message = "The string parameter 'ServiceName' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // Unlike the connection test, the account here is validated inside the else
                // branch, right before the scope is opened.
                ExecutedActionMessage resultMessage;
                if (service.Account == null)
                {
                    resultMessage = ServiceHelper.Start(service);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!service.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(service.Account.Name, service.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        resultMessage = ServiceHelper.Start(service);
                    }
                }

                LogDebug(string.Format("ServiceStart {0}", resultMessage.Message));
                // The ExecutedActionMessage is returned whole with 200, even when its StatusOk is
                // false, so callers must read StatusOk and Message; only thrown exceptions become
                // 500.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(resultMessage));
            }
            catch (Exception ex)
            {
                LogError("ServiceStart Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Stop windows service
        /// <para>HTTP PUT WindowsService</para>
        /// <para>{"Server":"localhost", "ServiceName":"MyService"}</para>
        /// </summary>
        /// <param name="service">VALRITO.Models.Update.Types.WindowsService</param>
        /// <returns>True or false</returns>
        public ApiCollection ServiceStop(WindowsService service)
        {
            // Stops the named Windows service through ServiceHelper.Stop. Validation,
            // impersonation and the shape of the reply are the same as in ServiceStart.
            try
            {
                LogDebug("Stop ServiceStop");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServiceStop Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (service == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'service'", Message = "The string parameter 'service' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(service.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(service.ServiceName))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'ServiceName'", Message = "The string parameter 'ServiceName' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                ExecutedActionMessage resultMessage;
                if (service.Account == null)
                {
                    // Without an account, the stop request is made under the identity this method
                    // was called with.
                    resultMessage = ServiceHelper.Stop(service);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!service.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(service.Account.Name, service.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        resultMessage = ServiceHelper.Stop(service);
                    }
                }

                LogDebug(string.Format("ServiceStop {0}", resultMessage.Message));
                // As with ServiceStart, a stop that failed is still a 200 reply; StatusOk in the
                // returned message tells the outcome.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(resultMessage));
            }
            catch (Exception ex)
            {
                LogError("ServiceStop Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Get the status of a windows service
        /// <para>HTTP PUT WindowsService</para>
        /// <para>{"Server":"localhost", "ServiceName":"MyService"}</para>
        /// </summary>
        /// <param name="service">VALRITO.Models.Update.Types.WindowsService</param>
        /// <returns>ServiceControllerStatus</returns>
        public ApiCollection ServiceStatus(WindowsService service)
        {
            // Returns the current ServiceControllerStatus of the named service on the named server
            // as one item, with the same validation and impersonation as the start and stop
            // endpoints.
            try
            {
                LogDebug("Stop ServiceStop");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServiceStop Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (service == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'service'", Message = "The string parameter 'service' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(service.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(service.ServiceName))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'ServiceName'", Message = "The string parameter 'ServiceName' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                // The status is the System.ServiceProcess enum, for example Running, Stopped or
                // StartPending.
                ServiceControllerStatus status;
                if (service.Account == null)
                {
                    status = ServiceHelper.Status(service);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!service.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(service.Account.Name, service.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        status = ServiceHelper.Status(service);
                    }
                }

                LogDebug(string.Format("ServiceStop {0}", status));
                // The enum value is wrapped as the only item of the reply.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(status));
            }
            catch (Exception ex)
            {
                LogError("ServiceStop Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Test if windows service exists
        /// <para>HTTP PUT WindowsService</para>
        /// <para>{"Server":"localhost", "ServiceName":"MyService"}</para>
        /// </summary>
        /// <param name="service">VALRITO.Models.Update.Types.WindowsService</param>
        /// <returns>True or false</returns>
        public ApiCollection ServiceExists(WindowsService service)
        {
            // Answers whether a service called ServiceName is registered on Server; both answers
            // are 200 replies, and only errors while checking produce 500.
            try
            {
                LogDebug("Start ServiceExists");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServiceExists Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (service == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'service'", Message = "The string parameter 'service' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(service.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(service.ServiceName))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'ServiceName'", Message = "The string parameter 'ServiceName' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                bool state;
                if (service.Account == null)
                {
                    // Without an account, the lookup runs under the identity this method was
                    // called with.
                    state = ServiceHelper.Exists(service);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!service.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(service.Account.Name, service.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        state = ServiceHelper.Exists(service);
                    }
                }

                if (state)
                {
                    LogDebug("ServiceExists Response_Ok_WithEtag true");
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
                }
                else
                {
                    LogDebug("ServiceExists Response_Ok_WithEtag false");
                    return Response_Ok_WithEtag(CreateCollection_SingleOk(false));
                }
            }
            catch (Exception ex)
            {
                LogError("ServiceExists Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Test if windows service defualt path is available  (Server@DefaultPath)
        /// <para>HTTP POST serverPath</para>
        /// </summary>
        public ApiCollection ServicePathAvailable(WindowsService service)
        {
            // Checks that the drive or share root of a planned service path is reachable before
            // installing. The request needs Server and Path, and IsServicePathAvailable does the
            // check, inside an interactive scope when an account is given.
            try
            {
                LogDebug("Start ServerPathAvailable");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServerPathAvailable Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();

                if (service == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'service'", Message = "The string parameter 'service' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(service.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                // Path is required because only its root is tested.
                if (string.IsNullOrWhiteSpace(service.Path))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Path'", Message = "The string parameter 'Path' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }
                ApiCollection response;

                if (service.Account == null)
                {
                    response = IsServicePathAvailable(service);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!service.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    // Unlike the other service endpoints, this one opens the scope with the
                    // interactive logon type, the same as the path endpoints.
                    using (Impersonation.WithAccountv2(service.Account.Name, service.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_INTERACTIVE))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        response = IsServicePathAvailable(service);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("ServerPathAvailable Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Tests only the root of service.Path. A local server checks the drive root directly; a
        /// remote server first turns a drive-letter path into the network form of its root and
        /// checks that root. A missing root gives 404, and a reachable one gives 200 with true.
        /// </summary>
        private ApiCollection IsServicePathAvailable(WindowsService service)
        {
            bool localhost = ServiceHelper.IsServerLocalhost(service.Server);

            if (localhost)
            {
                // For "D:\Services\X", the probe is Directory.Exists("D:\"); the deeper folders
                // may be missing and still pass.
                if (!Directory.Exists(Path.GetPathRoot(service.Path)))
                {
                    LogError(String.Format("ServerPathAvailable The root path  '{0}' is not available!", Path.GetPathRoot(service.Path)));
                    return Response_NotFound("404", "Path is not available", string.Format("The root '{0}' of path '{1}' is not available", Path.GetPathRoot(service.Path), service.Path));
                }
            }
            else
            {
                // On a remote server, a drive-letter path is replaced by
                // StringHelper.ConvertToNetworkPath of its root, so the probe runs against the
                // server's share and not against a local drive with the same letter.
                if (service.Path.Contains(':'))
                {
                    // This assignment changes the request object itself, so the 404 text below
                    // shows the converted path and not the one the client sent.
                    service.Path = StringHelper.ConvertToNetworkPath(service.Server, Path.GetPathRoot(service.Path));
                }

                // A path without a colon is taken as already in network form, and its root, such
                // as \\srv\share, is probed as given.
                if (!Directory.Exists(Path.GetPathRoot(service.Path)))
                {
                    LogError(String.Format("ServerPathAvailable The network root path  '{0}' is not available!", Path.GetPathRoot(service.Path)));
                    return Response_NotFound("404", "Path is not available", string.Format("The root '{0}' of path '{1}' is not available", Path.GetPathRoot(service.Path), service.Path));
                }
            }

            LogDebug("ServerPathAvailable Response_Ok_WithEtag true");
            // Reaching this line means the root answered; no write permission or free space is
            // checked.
            return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
        }

        /// <summary>
        /// Install an new Windows service
        /// <para>HTTP POST WindowsService</para>
        /// </summary>
        public ApiCollection ServiceInstall(WindowsService service)
        {
            // Installs a new Windows service from an uploaded zip. After checking Server and Path,
            // it runs InstallWindowsService, inside a NEW_CREDENTIALS scope when an account is
            // given, and returns that method's reply.
            try
            {
                LogDebug("Start ServiceInstall");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServiceInstall Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();
                if (service == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'service'", Message = "The string parameter 'service' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(service.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                // Path is the install target and goes to GetInstallPath inside
                // InstallWindowsService.
                if (string.IsNullOrWhiteSpace(service.Path))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Path'", Message = "The string parameter 'Path' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                ApiCollection response;
                if (service.Account == null)
                {
                    // Without an account, the install runs under the identity this method was
                    // called with.
                    response = InstallWindowsService(service);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!service.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(service.Account.Name, service.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        // Unpacking, config edits and service registration all run inside the
                        // NEW_CREDENTIALS scope.
                        response = InstallWindowsService(service);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("ServiceInstall Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Update an existing Windows service
        /// <para>HTTP PUT WindowsService</para>
        /// </summary>
        public ApiCollection ServiceUpdate(WindowsService service)
        {
            // Updates an installed Windows service in place with the same validation and
            // impersonation as ServiceInstall; UpdateWindowsService stops, backs up, replaces,
            // restarts and rolls back on failure.
            try
            {
                LogDebug("Start ServiceUpdate");

                //Authentication required
                if (!IsAuthenticated())
                {
                    LogInformation("ServiceUpdate Response_Unauthorized");
                    return Response_Unauthorized();
                }

                List<Error> badRequestErrors = new List<Error>();
                if (service == null)
                {
                    badRequestErrors.Add(new Error { Title = "Missing parameter 'service'", Message = "The string parameter 'service' must be set" });

                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                if (string.IsNullOrWhiteSpace(service.Server))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Server'", Message = "The string parameter 'Server' must be set" });
                }

                if (string.IsNullOrWhiteSpace(service.Path))
                {
                    badRequestErrors.Add(new Error { Title = "Missing service parameter 'Path'", Message = "The string parameter 'Path' must be set" });
                }

                if (badRequestErrors.Count > 0)
                {
                    return Response_BadRequest(
                        "400",
                        "Missing parameter",
                        "The required parameters must be set!");
                }

                ApiCollection response;
                if (service.Account == null)
                {
                    // Exceptions from UpdateWindowsService, including those thrown after a
                    // rollback, reach the catch below and become a 500 reply.
                    response = UpdateWindowsService(service);
                }
                else
                {
                    // Test valid account
                    var message = string.Empty;
                    if (!service.Account.IsValid(out message))
                    {
                        return Response_BadRequest(
                            "400",
                            "Account is not valid",
                            string.Format("The Account is not valid error '{0}'", message));
                    }

                    using (Impersonation.WithAccountv2(service.Account.Name, service.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                    {
                        LogDebug("Running impersonation user: " + WindowsIdentity.GetCurrent().Name);
                        response = UpdateWindowsService(service);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                LogError("ServiceUpdate Response_Exception", ex);
                return Response_Exception(ex, "Internal Server Error", "500");
            }
        }
        /// <summary>
        /// Install an new Windows service from the uploaded zip file
        /// </summary>
        /// <param name="service">WindowsService</param>
        /// <returns>The result of the installation</returns>
        ApiCollection InstallWindowsService(WindowsService service)
        {
            // Get base folder
            var baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            // Test database connection
            if (service.Database != null)
            {
                // Installs the service in this order: optional database check, package path from
                // upload\<Version>\<Filename>, install path from GetInstallPath, unpacking, config
                // edits, then registration. When the request names a database that does not exist,
                // nothing is unpacked.
                if (!DatabaseHelper.Exists(service.Database, ref _settings))
                {
                    return Response_InternalServerError("500", "IMConfig database is missing", "Cannot install");
                }
            }

            string log = "";

            // zip file
            var zipPath = Path.Combine(baseFolder, "upload", service.Version.ToString(), service.Filename);

            // The same version-folder boundary as the upload endpoints; Filename cannot point
            // outside upload\<Version>.
            if (!IsPathInsideFolder(Path.Combine(baseFolder, "upload", service.Version.ToString()), zipPath))
            {
                return Response_BadRequest(
                    "400",
                    "Invalid parameter",
                    "The service parameter 'Filename' must be a file name inside the upload folder!");
            }

            // get path
            ApiCollection response;
            // A non-null response means the root of the target path is not reachable; it is
            // returned before any file is written.
            var path = GetInstallPath(service.Server, service.Path, out response);
            if (response != null)
            {
                return response;
            }

            // Unpack the files to the new path
            FileHelper.UnpackZip(zipPath, path);

            // Update App.config configurationSections
            var config = AppConfigHelper.GetAppConfiguration(path, service.Folder, service.AppConfig.Filename);
            // Here the connection-string and endpoint lists are iterated directly, so the request
            // must supply both lists, empty lists allowed.
            foreach (VALRITO.Models.Update.AppSettings.ConnectionString cs in service.AppConfig.ConnectionStrings)
            {
                AppConfigHelper.SetConnectionString(config, cs);
            }

            // Endpoints are written by file path into the configuration under path\Folder with the
            // name in AppConfig.Filename.
            foreach (VALRITO.Models.Update.AppSettings.EndPoint endpoint in service.AppConfig.EndPoints)
            {
                AppConfigHelper.SetEndPoint(Path.Combine(path, service.Folder, service.AppConfig.Filename), endpoint);
            }

            // Install service
            string serviceAccountName = service.ServiceAccount.Name;
            // A service account name whose GetDomain result is blank gets the ".\" prefix, which
            // means a local account of the target machine. "svcDeploy" becomes ".\svcDeploy";
            // otherwise the name is passed as given.
            if (string.IsNullOrWhiteSpace(service.ServiceAccount.Name.GetDomain()))
            {
                serviceAccountName = string.Format(@".\{0}", serviceAccountName);
            }

            // The service is registered with automatic start, pointing at path\Folder\Executable,
            // for the given account and password on service.Server. InstallService reports success
            // as a bool and returns its output text through log.
            if (WindowsServiceAdministration.InstallService(service.ServiceName, Path.Combine(path, service.Folder, service.Executable), WindowsServiceAdministration.StartType.SERVICE_AUTO_START, serviceAccountName, service.ServiceAccount.Password, service.Server, out log))
            {
                LogDebug(string.Format("Installed windows service\r\n{0}", log));
                return Response_Ok_WithEtag(CreateCollection_SingleOk(true));
            }
            else
            {
                // A failed registration returns 500 with the installer output; the unpacked files
                // stay in place.
                LogError(string.Format("Failed to windows service\r\n{0}", log));

                // Return error
                return Response_InternalServerError("500", "Failed to install service", log);
            }
        }
        /// <summary>
        /// Update an existing Windows service
        /// </summary>
        /// <param name="service">WindowsService</param>
        /// <returns>The result of the update</returns>
        public ApiCollection UpdateWindowsService(WindowsService service)
        {
            // Get base folder
            var baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            // Test database connection
            if (service.Database != null)
            {
                // As in InstallWindowsService, a named database that does not exist stops the
                // update before the service is touched.
                if (!DatabaseHelper.Exists(service.Database, ref _settings))
                {
                    return Response_InternalServerError("500", "IMConfig database is missing", "Cannot install");
                }
            }

            string log = "";

            // zip file
            var zipPath = Path.Combine(baseFolder, "upload", service.Version.ToString(), service.Filename);

            // The package path must stay inside upload\<Version> before the service is stopped.
            if (!IsPathInsideFolder(Path.Combine(baseFolder, "upload", service.Version.ToString()), zipPath))
            {
                return Response_BadRequest(
                    "400",
                    "Invalid parameter",
                    "The service parameter 'Filename' must be a file name inside the upload folder!");
            }

            // Backups go to <entry assembly folder>\backup, the same folder WebApplicationUpdate
            // uses.
            var backupPath = Path.Combine(baseFolder, "backup");

            // get path
            ApiCollection response;
            // The install path is resolved before the service is stopped, so an unreachable root
            // leaves the service running.
            var path = GetInstallPath(service.Server, service.Path, out response);
            if (response != null)
            {
                return response;
            }

            // The status is read first, so an already stopped service is not asked to stop; any
            // other state, including StartPending or Paused, leads to a Stop call.
            var status = ServiceHelper.Status(service);
            if (status != ServiceControllerStatus.Stopped)
            {
                // stop
                ExecutedActionMessage message = ServiceHelper.Stop(service);
                // A failed stop throws before the backup or any file change, so there is nothing
                // to roll back; ServiceUpdate's catch turns the exception into 500.
                if (!message.StatusOk)
                {
                    LogError(string.Format("Update cloud not stop services '{0}'", message.Message));
                    throw new Exception(message.Message);
                }
                // This request thread waits two seconds between the stop and the backup; the stop
                // result is the only check made on the service state.
                System.Threading.Thread.Sleep(2000);
            }

            // Make a backup
            string backupFilename = string.Format("backup {0} {1}", DateTime.UtcNow.ToString("yyyy-MM-dd HHmmss"), service.Filename);
            // The backup zip of path\Folder is created before the try. A failure while zipping
            // therefore propagates without any rollback, while the files are still untouched.
            FileHelper.PackZip(Path.Combine(path, service.Folder), backupFilename, backupPath);

            // From here on every failure, including a failed restart, enters the catch, which
            // restores the backup and restarts the service.
            try
            {
                // Collect settigns for appsettings before a update is done. Using them after a update
                var config = AppConfigHelper.GetAppConfiguration(path, service.Folder, service.AppConfig.Filename);
                // Connection strings and endpoints are captured from the old configuration so they
                // can be written back into the file shipped with the new package.
                var connectionstring = AppConfigHelper.GetConnectionString(config);
                var endpoint = AppConfigHelper.GetEndPoints(Path.Combine(path, service.Folder, service.AppConfig.Filename));

                // Delete old files
                var removedFiles = FileHelper.RemoveOldFiles(Path.Combine(path, service.Folder), true);
                // RemoveOldFiles returns the removed entries, and only their count is logged.
                LogDebug(string.Format("Removed {0} old files", removedFiles.Count));

                // Unpack the new files
                FileHelper.UnpackZip(zipPath, path);

                // Update App.config ConnectionString
                config = AppConfigHelper.GetAppConfiguration(path, service.Folder, service.AppConfig.Filename);
                // The configuration is reloaded from the unpacked file before the old connection
                // strings are applied to it.
                foreach (VALRITO.Models.Update.AppSettings.ConnectionString cs in connectionstring)
                {
                    AppConfigHelper.SetConnectionString(config, cs);
                }

                // The old endpoints are written back one by one by file path, so they override
                // those in the new package.
                foreach (VALRITO.Models.Update.AppSettings.EndPoint cs in endpoint)
                {
                    AppConfigHelper.SetEndPoint(Path.Combine(path, service.Folder, service.AppConfig.Filename), cs); 
                }

                // After a update needs to start the windows service
                var statusMessage = ServiceHelper.Start(service);
                // A start that reports failure is turned into an exception, so the rollback below
                // also handles it.
                if (!statusMessage.StatusOk)
                {
                    var exceptionMessage = string.Format("Update cloud not start service after update a rolback have to be done '{0}'", statusMessage.Message);
                    LogError(exceptionMessage);
                    throw new Exception(exceptionMessage);
                }
            }
            catch (Exception exception)
            {
                // Only the message of the failure is logged before the rollback begins.
                LogError(exception.Message);
                LogInformation(string.Format("Start rolback from '{0}'", Path.Combine(backupPath, backupFilename)));
                // The backup zip is unpacked into path\Folder, the folder it was made from, so the
                // files from before the update are put back there.
                FileHelper.UnpackZip(Path.Combine(backupPath, backupFilename), Path.Combine(path, service.Folder));
                LogInformation("Done rolback");

                // The service is started again after the rollback, whatever state the failed
                // update left it in.
                var statusMessage = ServiceHelper.Start(service);
                LogInformation("Done start of service");
                // If the restart after the rollback also fails, a new exception replaces the
                // original one, and the client sees the restart failure.
                if (!statusMessage.StatusOk)
                {
                    throw new Exception(string.Format("Update cloud not start service after update a rolback have ben done '{0}'", statusMessage.Message));
                }

                // Otherwise throw; rethrows the original exception with its stack trace intact, so
                // ServiceUpdate logs the real cause of the failed update.
                throw;
            }

            LogDebug(string.Format("Updated windows service\r\n{0}", log));
            // Success returns the name of the backup zip as the only item, so a caller can find it
            // in the backup folder later.
            return Response_Ok_WithEtag(CreateCollection_SingleOk(backupFilename));
        }
        /// <summary>
        /// Collect paths
        /// </summary>
        /// <param name="server">Server</param>
        /// <param name="path">Path</param>
        /// <param name="errorResponse">ApiCollection if not null, returns paths</param>
        /// <returns></returns>
        private string GetInstallPath(string server, string path, out ApiCollection errorResponse)
        {
            // The out parameter starts as null; a caller must check it before using the returned
            // path, which is null whenever an error response was set.
            errorResponse = null;

            var installPath = "";

            // check if localhost
            bool localhost = ServiceHelper.IsServerLocalhost(server);

            // A local server uses the path as given, after checking that its drive root exists.
            if (localhost)
            {
                // For "D:\Apps\Site", the probe is Directory.Exists("D:\"); folders below the root
                // may still be missing and are left to the unpack step.
                if (!Directory.Exists(Path.GetPathRoot(path)))
                {
                    LogError(String.Format("ServerPathAvailable The root path  '{0}' is not available!", Path.GetPathRoot(path)));
                    errorResponse = Response_NotFound("404", "Path is not available", string.Format("The root '{0}' of path '{1}' is not available", Path.GetPathRoot(path), path));
                    return null;
                }
                // Local installs return the path unchanged, drive letter included.
                installPath = path;
            }
            else
            {
                // check if network path available
                string unc = path;
                // For a remote server, the reachability test uses the network form of the drive
                // root, built by StringHelper.ConvertToNetworkPath from the server name and the
                // root.
                if (path.Contains(':'))
                {
                    // Only the root is converted here, for the probe; the full path is converted
                    // separately below.
                    unc = StringHelper.ConvertToNetworkPath(server, Path.GetPathRoot(path));
                }

                // A path that already has no colon, such as \\srv\share\Site, is probed through
                // its own root \\srv\share.
                if (!Directory.Exists(Path.GetPathRoot(unc)))
                {
                    LogError(String.Format("ServerPathAvailable The network root path  '{0}' is not available!", Path.GetPathRoot(unc)));
                    errorResponse = Response_NotFound("404", "Path is not available", string.Format("The network root '{0}' of path '{1}' is not available", Path.GetPathRoot(unc), path));
                    return null;
                }

                // The full drive-letter path is converted to its network form, so the caller
                // unpacks and configures through the network path and not through a local drive
                // with the same letter.
                if (path.Contains(':'))
                {
                    // This reassigns only the parameter; the request object the path came from
                    // keeps its original text.
                    path = StringHelper.ConvertToNetworkPath(server, path);
                }
                // Remote installs return either the converted path or, when it had no colon, the
                // path exactly as sent.
                installPath = path;
            }
            return installPath;
        }
        #endregion
    }
}
