/*
 * Reads and rewrites entries in a .NET application config file so they can be captured and later
 * put back. Each Set method takes a setting object whose Action chooses between doing nothing,
 * create-or-update, and remove. The XML-based setters load the file into an XmlDocument, select
 * nodes by an XPath, edit them, and save the file again. Connection strings go instead through a
 * System.Configuration object opened by GetAppConfiguration. The Get methods read the current
 * entries and mark them CreateOrUpdate, so passing them back to the matching Set method reapplies
 * them; no state is kept between calls.
 */
using VALRITO.Models.Update.AppSettings;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;

namespace CYNOVIK.Service.UpdateService.Helpers
{
    public static class AppConfigHelper
    {
        /// <summary>
        /// Updates only endpoints that already exist: create-or-update never adds a node and throws
        /// if nothing matches. Every matched node must carry both name and address attributes. All
        /// matches sharing the name get the new address.
        /// </summary>
        public static void SetEndPoint(String configPath, EndPoint setting)
        {
            if (setting.Action == SettingsAction.None) return;

            var doc = LoadAppConfig(configPath);

            var nodes = doc.SelectNodes(setting.XmlPath);

            if (setting.Action == SettingsAction.CreateOrUpdate)
            {
                // An empty selection means the file has no endpoint section to update, which is
                // treated as an error rather than created.
                if (nodes.Count == 0)
                {
                    throw new Exception("No <endpoint> is found in app.config");
                }

                // Tracks whether any node matched, so an unknown name is reported only after every
                // node has been checked.
                var found = false;
                for (var i = nodes.Count - 1; i >= 0; i--)
                {
                    if (nodes[i].Attributes["name"].Value == setting.Name)
                    {
                        found = true;
                        nodes[i].Attributes["address"].Value = setting.Address;
                    }
                }

                if (!found)
                {
                    throw new Exception(String.Format("No <endpoint> with name '{0}' is found in app.config", setting.Name));
                }
            }
            else if (setting.Action == SettingsAction.Remove)
            {
                // Remove walks from the last match to the first and silently does nothing when no
                // name matches; the file is still saved.
                for (var i = nodes.Count - 1; i >= 0; i--)
                {
                    if (nodes[i].Attributes["name"].Value == setting.Name)
                    {
                        nodes[i].ParentNode.RemoveChild(nodes[i]);
                    }
                }
            }
            // Reached for both actions, so the file is rewritten even when nothing changed.
            doc.Save(configPath);
        }

        /// <summary>
        /// Unlike endpoints, a missing appSettings entry is created. A new element is inserted
        /// under the parent of the setting's XPath when no node matches at all, or when nodes exist
        /// but none has this key. Every matched node must have a key attribute.
        /// </summary>
        public static void SetAppSetting(String configPath, Add setting)
        {
            if (setting.Action == SettingsAction.None) return;

            var doc = LoadAppConfig(configPath);

            var nodes = doc.SelectNodes(setting.XmlPath);

            if (setting.Action == SettingsAction.CreateOrUpdate)
            {
                if (nodes.Count == 0)
                {
                    var node = CreateNewNode(doc, setting.XmlPath);
                    SetAdd(doc, node, setting);
                }
                else
                {
                    var found = false;
                    for (var i = nodes.Count - 1; i >= 0; i--)
                    {
                        var node = nodes[i];

                        if (node.Attributes["key"].Value == setting.Key)
                        {
                            found = true;
                            // Every node with a matching key is rewritten, so duplicate keys all
                            // end up with the same value.
                            SetAdd(doc, node, setting);
                        }
                    }
                    if (!found)
                    {
                        var node = CreateNewNode(doc, setting.XmlPath);
                        SetAdd(doc, node, setting);
                    }
                }
            }
            else if (setting.Action == SettingsAction.Remove)
            {
                for (var i = nodes.Count - 1; i >= 0; i--)
                {
                    if (nodes[i].Attributes["key"].Value == setting.Key)
                    {
                        nodes[i].ParentNode.RemoveChild(nodes[i]);
                    }
                }
            }
            doc.Save(configPath);
        }   

        /// <summary>
        /// Clears all attributes first, so any attribute other than key and value is dropped and
        /// the order becomes key, then value.
        /// </summary>
        private static void SetAdd(XmlDocument doc, XmlNode node, Add setting)
        {
            node.Attributes.RemoveAll();

            var keyAttr = doc.CreateAttribute("key");
            keyAttr.Value = setting.Key;
            node.Attributes.Append(keyAttr);

            var valueAttr = doc.CreateAttribute("value");
            valueAttr.Value = setting.Value;
            node.Attributes.Append(valueAttr);
        }

        /// <summary>
        /// Throws from XmlDocument.Load when the file is missing or is not well-formed XML, before
        /// any change is made.
        /// </summary>
        public static XmlDocument LoadAppConfig(String configPath)
        {
            var doc = new XmlDocument();
            doc.Load(configPath);
            
            return doc;
        }

        /// <summary>
        /// Works on an open Configuration object rather than raw XML. Looking the entry up by name
        /// returns null when it is absent, which picks between adding and editing.
        /// configuration.Save writes the mapped file at the end, so the caller needs no separate
        /// save.
        /// </summary>
        public static void SetConnectionString(System.Configuration.Configuration configuration, ConnectionString setting)
        {
            if (setting.Action == SettingsAction.None) return;

            var connection = configuration.ConnectionStrings.ConnectionStrings[setting.Name];

            if (setting.Action == SettingsAction.CreateOrUpdate)
            {
                if (connection == null)
                {
                    // Without a provider the two-argument constructor is used, leaving the
                    // provider name unset.
                    if (String.IsNullOrWhiteSpace(setting.ProviderName))
                    {
                        configuration.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(setting.Name, setting.Value));
                    }
                    else
                    {
                        configuration.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(setting.Name, setting.Value, setting.ProviderName));
                    }
                }
                else
                {
                    connection.ConnectionString = setting.Value;
                    // On update the provider is always overwritten, so an empty ProviderName in
                    // the setting clears an existing one.
                    connection.ProviderName = setting.ProviderName;
                }
            }
            else if (setting.Action == SettingsAction.Remove)
            {
                // Removing a name that does not exist is skipped, so remove is a no-op in that
                // case.
                if (connection != null)
                {
                    configuration.ConnectionStrings.ConnectionStrings.Remove(setting.Name);
                }
            }
            configuration.Save();
        }

        /// <summary>
        /// Maps an arbitrary config file as the exe configuration; for example installPath "a",
        /// folder "b" and configFilename "c.config" open "a\b\c.config".
        /// ConfigurationUserLevel.None means no per-user config is merged in.
        /// </summary>
        public static System.Configuration.Configuration GetAppConfiguration(String installPath, String folder, String configFilename)
        {
            var fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = Path.Combine(installPath, folder, configFilename);
            var configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            return configuration;
        }
        
        /// <summary>
        /// CreateOrUpdateRaw is handled exactly like CreateOrUpdate here. Matches are not filtered
        /// by name: every node the XPath selects is overwritten, and remove deletes every one of
        /// them.
        /// </summary>
        internal static void SetIdentity(String configPath, Identity setting)
        {
            if (setting.Action == SettingsAction.None) return;

            var doc = LoadAppConfig(configPath);

            var nodes = doc.SelectNodes(setting.XmlPath);

            if (setting.Action == SettingsAction.CreateOrUpdate || setting.Action == SettingsAction.CreateOrUpdateRaw)
            {
                if (nodes.Count == 0)
                {
                    var node = CreateNewNode(doc, setting.XmlPath);
                    SetIdentityValues(doc, node, setting);
                }
                else
                {
                    for (var i = nodes.Count - 1; i >= 0; i--)
                    {
                        var node = nodes[i];
                        SetIdentityValues(doc, node, setting);
                    }
                }
            }
            else if (setting.Action == SettingsAction.Remove)
            {
                for (var i = nodes.Count - 1; i >= 0; i--)
                {
                    nodes[i].ParentNode.RemoveChild(nodes[i]);
                }
            }
            doc.Save(configPath);
        }

        /// <summary>
        /// The services XPath is fixed rather than taken from the setting. Create-or-update first
        /// deletes every services element. The reselect that follows then finds none, so a single
        /// new element is built from the supplied node.
        /// </summary>
        internal static void SetServicesRaw(String configPath, IdentityRaw setting)
        {
            if (setting.Action == SettingsAction.None) return;

            var doc = LoadAppConfig(configPath);

            var nodes = doc.SelectNodes("/configuration/system.serviceModel/services");

            if (setting.Action == SettingsAction.CreateOrUpdate)
            {
                for (int i = nodes.Count - 1; i >= 0; i--)
                {
                    nodes[i].ParentNode.RemoveChild(nodes[i]);
                }

                nodes = doc.SelectNodes("/configuration/system.serviceModel/services");
                if (nodes.Count == 0)
                {
                    var node = CreateNewNode(doc, "/configuration/system.serviceModel/services");
                    SetIdentityValuesRaw(doc, node, setting.XmlNode);
                }
                else
                {
                    for (var i = nodes.Count - 1; i >= 0; i--)
                    {
                        var node = nodes[i];
                        SetIdentityValuesRaw(doc, node, setting.XmlNode);
                    }
                }
            }
            else if (setting.Action == SettingsAction.Remove)
            {
                for (var i = nodes.Count - 1; i >= 0; i--)
                {
                    nodes[i].ParentNode.RemoveChild(nodes[i]);
                }
            }
            doc.Save(configPath);
        }

        /// <summary>
        /// Replaces the attributes of every matched node and appends copies of the template's
        /// children. Existing children of a matched node are not removed, so applying it twice to
        /// the same node duplicates them.
        /// </summary>
        internal static void SetIdentityRaw(String configPath, IdentityRaw setting)
        {
            if (setting.Action == SettingsAction.None) return;

            var doc = LoadAppConfig(configPath);

            var nodes = doc.SelectNodes(setting.XmlPath);

            if (setting.Action == SettingsAction.CreateOrUpdate)
            {
                if (nodes.Count == 0)
                {
                    var node = CreateNewNode(doc, setting.XmlPath);
                    SetIdentityValuesRaw(doc, node, setting.XmlNode);
                }
                else
                {
                    for (var i = nodes.Count - 1; i >= 0; i--)
                    {
                        var node = nodes[i];
                        SetIdentityValuesRaw(doc, node, setting.XmlNode);
                    }
                }
            }
            else if (setting.Action == SettingsAction.Remove)
            {
                for (var i = nodes.Count - 1; i >= 0; i--)
                {
                    nodes[i].ParentNode.RemoveChild(nodes[i]);
                }
            }
            doc.Save(configPath);
        }

        /// <summary>
        /// Splits the XPath at its last slash; for example "/configuration/appSettings/add" gives
        /// parent "/configuration/appSettings" and element "add". The parent must already exist,
        /// since SelectSingleNode returns null when it does not. The new element is prepended, so
        /// it becomes the parent's first child and is created with an empty namespace.
        /// </summary>
        private static XmlNode CreateNewNode(XmlDocument doc, String xmlPath)
        {
            var elementName = xmlPath.Substring(xmlPath.LastIndexOf('/') + 1);
            var parentXmlPath = xmlPath.Substring(0, xmlPath.LastIndexOf('/'));

            var parent = doc.SelectSingleNode(parentXmlPath);
            var newNode = doc.CreateNode(XmlNodeType.Element, elementName, "");
            parent.PrependChild(newNode);
            return newNode;
        }

        /// <summary>
        /// The template node may belong to a different XmlDocument, for example one returned by a
        /// Get method. Its attributes are therefore recreated by name and value, and its children
        /// are brought in with ImportNode, because nodes from another document cannot be appended
        /// directly.
        /// </summary>
        private static void SetIdentityValuesRaw(XmlDocument doc, XmlNode node, XmlNode xmlNode)
        {
            node.Attributes.RemoveAll();

            // Attributes is null for node types without attributes, such as text nodes, hence the
            // check.
            if (xmlNode.Attributes != null)
                foreach(XmlAttribute attribute in xmlNode.Attributes)
                {
                    var newAttribute = doc.CreateAttribute(attribute.Name);
                    newAttribute.Value = attribute.Value;
                    node.Attributes.Append(newAttribute);
                }
            if (xmlNode.HasChildNodes)
                foreach (XmlNode child in xmlNode.ChildNodes)
                {
                    var newChild = doc.ImportNode(child, true);
                    node.AppendChild(newChild);
                }
        }

        /// <summary>
        /// The bool is written lowercase, so true becomes "true" rather than "True". userName and
        /// password are written only when impersonating, and any attributes left from an earlier
        /// impersonating setting are cleared by RemoveAll. Account must be non-null whenever
        /// Impersonate is true.
        /// </summary>
        private static void SetIdentityValues(XmlDocument doc, XmlNode node, Identity setting)
        {
            node.Attributes.RemoveAll();

            var impersonateAttr = doc.CreateAttribute("impersonate");
            impersonateAttr.Value = setting.Impersonate.ToString().ToLower();
            node.Attributes.Append(impersonateAttr);

            if (setting.Impersonate)
            {
                var nameAttr = doc.CreateAttribute("userName");
                nameAttr.Value = setting.Account.Name;
                node.Attributes.Append(nameAttr);

                var passAttr = doc.CreateAttribute("password");
                passAttr.Value = setting.Account.Password;
                node.Attributes.Append(passAttr);
            }
        }
        
        /// <summary>
        /// Returns only the connection strings declared in this file, in their collection order,
        /// ready to pass to SetConnectionString.
        /// </summary>
        internal static List<ConnectionString> GetConnectionString(System.Configuration.Configuration configuration)
        {
            var result = new List<ConnectionString>();

            for (var i = 0; i < configuration.ConnectionStrings.ConnectionStrings.Count; i++)
            {
                // Entries inherited from machine.config are not the file's own and need no restoring.
                if (!configuration.ConnectionStrings.ConnectionStrings[i].ElementInformation.IsPresent)
                {
                    continue;
                }

                var con = new ConnectionString();
                // Results are marked CreateOrUpdate so they can be fed back into SetConnectionString to
                // restore them after an install.
                con.Action = SettingsAction.CreateOrUpdate;
                con.Name = configuration.ConnectionStrings.ConnectionStrings[i].Name;
                con.Value = configuration.ConnectionStrings.ConnectionStrings[i].ConnectionString;
                con.ProviderName = configuration.ConnectionStrings.ConnectionStrings[i].ProviderName;
                result.Add(con);
            }
            return result;
        }

        /// <summary>
        /// Walks matches from last to first, so the list comes out in reverse document order. The
        /// name attribute is optional and leaves Name unset when absent, but address must exist on
        /// each node. Each result is marked CreateOrUpdate for replay through SetEndPoint.
        /// </summary>
        internal static List<EndPoint> GetEndPoints(String configPath)
        {
            var result = new List<EndPoint>();

            var doc = LoadAppConfig(configPath);
            var nodes = doc.SelectNodes(new EndPoint().XmlPath);

            if (nodes.Count == 0)
            {
                return result;
            }

            for (var i = nodes.Count - 1; i >= 0; i--)
            {
                var endpoint = new EndPoint();
                endpoint.Action = SettingsAction.CreateOrUpdate;
                if (nodes[i].Attributes["name"] != null)
                {
                    endpoint.Name = nodes[i].Attributes["name"].Value;
                }
                endpoint.Address = nodes[i].Attributes["address"].Value;
                result.Add(endpoint);
            }
            return result;
        }

        /// <summary>
        /// Returns null rather than an empty object when there is no services element, so callers
        /// must check before replaying. Only the first match is kept. The returned node still
        /// belongs to the document loaded here, which SetIdentityValuesRaw copies from when
        /// restoring.
        /// </summary>
        internal static IdentityRaw GetServicesRaw(String configPath)
        {
            var result = new IdentityRaw();

            var doc = LoadAppConfig(configPath);
            var nodes = doc.SelectNodes("/configuration/system.serviceModel/services");

            if (nodes.Count == 0)
            {
                return null;
            }

            result.Action = SettingsAction.CreateOrUpdate;
            result.XmlNode = nodes[0];
            
            return result;
        }

        /// <summary>
        /// Results are in reverse document order, each marked CreateOrUpdate. Every add node must
        /// have both key and value attributes. Replaying the list through SetAppSetting restores
        /// each key.
        /// </summary>
        internal static List<Add> GetAppSetting(String configPath)
        {
            var result = new List<Add>();

            var doc = LoadAppConfig(configPath);
            var nodes = doc.SelectNodes(new Add().XmlPath);

            if (nodes.Count == 0)
            {
                return result;
            }

            for (var i = nodes.Count - 1; i >= 0; i--)
            {
                var appSetting = new Add();
                appSetting.Action = SettingsAction.CreateOrUpdate;
                appSetting.Key = nodes[i].Attributes["key"].Value;
                appSetting.Value = nodes[i].Attributes["value"].Value;
                result.Add(appSetting);
            }
            return result;
        }

        /// <summary>
        /// Uses the XPath of a fresh IdentityRaw. Like GetServicesRaw, it returns null when nothing
        /// matches and otherwise wraps only the first matched node.
        /// </summary>
        internal static IdentityRaw GetIdentityRaw(String configPath)
        {
            var result = new IdentityRaw();

            var doc = LoadAppConfig(configPath);
            var nodes = doc.SelectNodes(new IdentityRaw().XmlPath);

            if (nodes.Count == 0)
            {
                return null;
            }

            result.Action = SettingsAction.CreateOrUpdate;
            result.XmlNode = nodes[0];
            
            return result;
        }
    }
}
