namespace IM.Libraries.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Xml;
    using Microsoft.Web.Administration;

    /// <summary>
    /// Reads and changes the IIS configuration of this machine or, through a remote
    /// ServerManager, of another server: web sites, applications, application pools and the
    /// authentication of an application.
    /// </summary>
    public class IISAdministration
    {
        #region Public Methods

        /// <summary>
        /// True when the IIS configuration of the server can be opened and read.
        /// </summary>
        /// <param name="server">The server name</param>
        public bool CheckConnection(string server)
        {
            try
            {
                using (ServerManager manager = OpenServerManager(server))
                {
                    // Reading the sites fails when the server's configuration cannot be reached.
                    int siteCount = manager.Sites.Count;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// All web sites of the server.
        /// </summary>
        /// <param name="server">The server name</param>
        public List<Site> GetAllWebSites(string server)
        {
            using (ServerManager manager = OpenServerManager(server))
            {
                return manager.Sites.ToList();
            }
        }

        /// <summary>
        /// The application at path (e.g. "/" for the root application) of the web site.
        /// </summary>
        /// <param name="siteName">The web site name</param>
        /// <param name="path">The application path</param>
        /// <param name="server">The server name</param>
        public Application GetWebSiteApplication(string siteName, string path, string server)
        {
            using (ServerManager manager = OpenServerManager(server))
            {
                Application application = GetSite(manager, siteName).Applications[path];
                if (application == null)
                {
                    throw new ArgumentException(string.Format("The web site '{0}' has no application '{1}'", siteName, path), "path");
                }

                return application;
            }
        }

        /// <summary>
        /// All application pools of the server.
        /// </summary>
        /// <param name="server">The server name</param>
        public List<ApplicationPool> GetApplicationPools(string server)
        {
            using (ServerManager manager = OpenServerManager(server))
            {
                return manager.ApplicationPools.ToList();
            }
        }

        /// <summary>
        /// The URL of the application folder under virtualPath of the web site, built from the
        /// site's first binding of the protocol. A binding without host name answers on the
        /// server's name (this machine's name for a local server); the port is left out when it
        /// is the protocol's default.
        /// </summary>
        /// <param name="siteName">The web site name</param>
        /// <param name="virtualPath">The virtual path, "/" for the site root</param>
        /// <param name="folder">The application folder under the virtual path</param>
        /// <param name="server">The server name</param>
        /// <param name="protocol">The binding protocol, e.g. "http"</param>
        public string GetWebSiteURL(string siteName, string virtualPath, string folder, string server, string protocol)
        {
            using (ServerManager manager = OpenServerManager(server))
            {
                Binding binding = GetSite(manager, siteName).Bindings.FirstOrDefault(b => string.Equals(b.Protocol, protocol, StringComparison.OrdinalIgnoreCase));
                if (binding == null)
                {
                    throw new ArgumentException(string.Format("The web site '{0}' has no '{1}' binding", siteName, protocol), "protocol");
                }

                // The binding reads "address:port:host"; the address may itself hold colons (IPv6).
                string bindingInformation = binding.BindingInformation;
                int hostStart = bindingInformation.LastIndexOf(':');
                int portStart = bindingInformation.LastIndexOf(':', hostStart - 1);
                string host = bindingInformation.Substring(hostStart + 1);
                string port = bindingInformation.Substring(portStart + 1, hostStart - portStart - 1);

                if (string.IsNullOrEmpty(host))
                {
                    host = IsLocalServer(server) ? Environment.MachineName : server;
                }

                bool defaultPort = (protocol.Equals("http", StringComparison.OrdinalIgnoreCase) && port == "80")
                    || (protocol.Equals("https", StringComparison.OrdinalIgnoreCase) && port == "443");

                string path = string.IsNullOrEmpty(virtualPath) ? "/" : virtualPath.TrimEnd('/') + "/";
                if (!string.IsNullOrEmpty(folder))
                {
                    path = string.Format("{0}{1}/", path, folder);
                }

                return string.Format("{0}://{1}{2}{3}", protocol.ToLowerInvariant(), host, defaultPort ? string.Empty : ":" + port, path);
            }
        }

        /// <summary>
        /// Makes physicalPath the application virtualPath/folder of the web site, running in the
        /// pool poolName. The pool, the site (answering http on port 80 from installPath) and the
        /// virtual directory virtualPath (mapped to installPath) are created when missing.
        /// </summary>
        /// <param name="installPath">The root install path, the folder of virtualPath</param>
        /// <param name="physicalPath">The application folder</param>
        /// <param name="folder">The application folder name</param>
        /// <param name="virtualPath">The virtual path, "/" for the site root</param>
        /// <param name="siteName">The web site name</param>
        /// <param name="poolName">The application pool name</param>
        /// <param name="server">The server name</param>
        public void CreateWebSite(string installPath, string physicalPath, string folder, string virtualPath, string siteName, string poolName, string server)
        {
            using (ServerManager manager = OpenServerManager(server))
            {
                if (manager.ApplicationPools[poolName] == null)
                {
                    manager.ApplicationPools.Add(poolName);
                }

                Site site = manager.Sites[siteName] ?? manager.Sites.Add(siteName, "http", "*:80:", installPath);

                string applicationPath;
                if (virtualPath != "/")
                {
                    applicationPath = string.Format("{0}/{1}", virtualPath, folder);
                    if (!string.IsNullOrEmpty(virtualPath) && site.Applications["/"].VirtualDirectories[virtualPath] == null)
                    {
                        site.Applications["/"].VirtualDirectories.Add(virtualPath, installPath);
                    }
                }
                else
                {
                    applicationPath = string.Format("/{0}", folder);
                }

                Application application = site.Applications[applicationPath] ?? site.Applications.Add(applicationPath, physicalPath);
                application.VirtualDirectories["/"].PhysicalPath = physicalPath;
                application.ApplicationPoolName = poolName;

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Turns Windows and anonymous authentication of the application virtualPath of the web
        /// site on or off in the server's configuration, and writes the identity (impersonate,
        /// with userName and password when given) into the application's config file at
        /// configPath, encrypting that section when asked.
        /// </summary>
        /// <param name="siteName">The web site name</param>
        /// <param name="virtualPath">The application path within the site</param>
        /// <param name="windowsAuthentication">Whether Windows authentication is enabled</param>
        /// <param name="anonymousAuthentication">Whether anonymous authentication is enabled</param>
        /// <param name="impersonate">Whether the application impersonates</param>
        /// <param name="encrypt">Whether the identity section is encrypted</param>
        /// <param name="configPath">The application's config file</param>
        /// <param name="user">The user to impersonate, or null for the request's user</param>
        /// <param name="password">The password of user</param>
        /// <param name="server">The server name</param>
        public void SetAuthentication(string siteName, string virtualPath, bool windowsAuthentication, bool anonymousAuthentication, bool impersonate, bool encrypt, string configPath, string user, string password, string server)
        {
            using (ServerManager manager = OpenServerManager(server))
            {
                var configuration = manager.GetApplicationHostConfiguration();
                string location = string.Format("{0}{1}", GetSite(manager, siteName).Name, virtualPath);

                configuration.GetSection("system.webServer/security/authentication/windowsAuthentication", location)["enabled"] = windowsAuthentication;
                configuration.GetSection("system.webServer/security/authentication/anonymousAuthentication", location)["enabled"] = anonymousAuthentication;

                manager.CommitChanges();
            }

            XmlDocument document = new XmlDocument();
            document.Load(configPath);

            XmlElement systemWeb = (XmlElement)document.SelectSingleNode("/configuration/system.web");
            if (systemWeb == null)
            {
                systemWeb = (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("system.web"));
            }

            XmlElement identity = (XmlElement)systemWeb.SelectSingleNode("identity");
            if (identity == null)
            {
                identity = (XmlElement)systemWeb.AppendChild(document.CreateElement("identity"));
            }

            identity.RemoveAllAttributes();
            identity.SetAttribute("impersonate", impersonate.ToString().ToLowerInvariant());
            if (impersonate && !string.IsNullOrEmpty(user))
            {
                identity.SetAttribute("userName", user);
                identity.SetAttribute("password", password);
            }

            // The section is encrypted the way ASP.NET reads it back: its XML replaced by the
            // EncryptedData of the machine's default protected configuration provider.
            if (encrypt)
            {
                ProtectedConfigurationProvider provider = ProtectedConfiguration.Providers[ProtectedConfiguration.DefaultProvider];
                XmlNode encrypted = provider.Encrypt(identity);
                identity.RemoveAll();
                identity.SetAttribute("configProtectionProvider", provider.Name);
                identity.AppendChild(document.ImportNode(encrypted, true));
            }

            document.Save(configPath);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// True for the names of this machine: "localhost", "." or the machine name.
        /// </summary>
        private static bool IsLocalServer(string server)
        {
            return string.IsNullOrEmpty(server)
                || server == "."
                || server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The ServerManager of this machine, or the one opened on another server.
        /// </summary>
        private static ServerManager OpenServerManager(string server)
        {
            return IsLocalServer(server) ? new ServerManager() : ServerManager.OpenRemote(server);
        }

        /// <summary>
        /// The web site of the given name; throws when the server has none.
        /// </summary>
        private static Site GetSite(ServerManager manager, string siteName)
        {
            Site site = manager.Sites[siteName];
            if (site == null)
            {
                throw new ArgumentException(string.Format("The web site '{0}' does not exist", siteName), "siteName");
            }

            return site;
        }

        #endregion
    }
}
