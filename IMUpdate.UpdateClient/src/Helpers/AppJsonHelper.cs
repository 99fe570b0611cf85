/*
 * Keeps the update client's settings in a JSON file. The file is loaded once in the constructor
 * and rewritten in full on each save. Every read and edit of users, groups, customers and
 * installations works on the in-memory model. The user and group add and delete methods save at
 * once, while customer and installation changes stay in memory until Save is called. Loading fills
 * in missing lists and the version, and converts a top-level JSON array of customers into the
 * current model.
 */
using VALRITO.Libraries.Common.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IMUpdate.UpdateClient.Helpers
{
    public class AppJsonHelper
    {
        /// <summary>
        /// The path is relative to the process's working directory, so the default points to a file
        /// one folder above it.
        /// </summary>
        private string _filePath { get; set; }
        /// <summary>
        /// Holds all settings state and is set only by ReadFromSettingsFile; it is not null once
        /// the constructor returns.
        /// </summary>
        private Models.SettingsModel _settingsModel { get; set; }
        public AppJsonHelper(string filePath = "../app.im.json")
        {
            _filePath = filePath;

            // A missing file is created empty. The read then deserializes to null, the null access
            // throws, and the catch path builds a default model and writes it to the file.
            if (!System.IO.File.Exists(_filePath))
                System.IO.File.Create(_filePath).Close();

            ReadFromSettingsFile();
        }

        #region Users
        /// <summary>
        /// Returns the model's own list rather than a copy, so changes a caller makes to it are
        /// written by the next Save.
        /// </summary>
        public List<Models.Settings.ActiveDirectoryUser> GetActiveDirectoryUsers()
        {
            return _settingsModel.ActiveDirectoryUsers;
        }

        internal void AddActiveDirectoryUser(string name)
        {
            // Adds only when no existing name matches through Compare, so a repeated add keeps one
            // entry and skips the file write.
            if (!_settingsModel.ActiveDirectoryUsers.Any(adu => adu.Name.Compare(name)))
            {
                _settingsModel.ActiveDirectoryUsers.Add(new Models.Settings.ActiveDirectoryUser { Name = name });
                Save();
            }
        }

        internal void DeleteActiveDirectoryUser(string name)
        {
            // RemoveAll drops every matching entry, and the Any check avoids a write when nothing
            // matches.
            if (_settingsModel.ActiveDirectoryUsers.Any(adu => adu.Name.Compare(name)))
            {
                _settingsModel.ActiveDirectoryUsers.RemoveAll(adu => adu.Name.Compare(name));
                Save();
            }
        }
        #endregion Users

        #region Groups
        public List<Models.Settings.ActiveDirectoryGroup> GetActiveDirectoryGroups()
        {
            return _settingsModel.ActiveDirectoryGroups;
        }

        internal void AddActiveDirectoryGroup(string name)
        {
            if (!_settingsModel.ActiveDirectoryGroups.Any(adg => adg.Name.Compare(name)))
            {
                _settingsModel.ActiveDirectoryGroups.Add(new Models.Settings.ActiveDirectoryGroup { Name = name });
                Save();
            }
        }

        internal void DeleteActiveDirectoryGroup(string name)
        {
            if (_settingsModel.ActiveDirectoryGroups.Any(adg => adg.Name.Compare(name)))
            {
                _settingsModel.ActiveDirectoryGroups.RemoveAll(adg => adg.Name.Compare(name));
                Save();
            }
        }
        #endregion Groups

        #region Customers
        /// <summary>
        /// There is no duplicate check and no save here. If the name already existed, the
        /// SingleOrDefault in GetCustomer finds two matches and throws InvalidOperationException.
        /// </summary>
        public Models.Settings.Customer AddCustomer(string customerName, string shortCustomerName)
        {
            _settingsModel.Customers.Add(new Models.Settings.Customer
            {
                Name = customerName,
                ShortName = shortCustomerName,
                Installations = new List<Models.Settings.Installation>()
            });

            return GetCustomer(customerName);
        }

        public void RemoveCustomer(string customerName)
        {
            // Single throws when no customer, or more than one, matches the name.
            _settingsModel.Customers.Remove(_settingsModel.Customers.Single(gr => gr.Name.Compare(customerName)));
        }

        public Models.Settings.Customer GetCustomer(string customerName)
        {
            return _settingsModel.Customers.SingleOrDefault(gr => gr.Name.Compare(customerName));
        }

        public List<Models.Settings.Customer> GetCustomers() { return _settingsModel.Customers; }

        public List<Models.Settings.Customer> GetCustomersByShortName(string shortCustomerName) { return _settingsModel.Customers.Where(c=> c.ShortName.Compare(shortCustomerName)).ToList(); }
        #endregion

        #region Installations

        public void AddInstallation(string customerName, string environmentName, Models.DatabaseInstallation database)
        {
            // Throws when the customer is absent, does not check for an existing installation with
            // the same environment, and does not save.
            _settingsModel.Customers.Single(gr => gr.Name.Compare(customerName)).Installations.Add(new Models.Settings.Installation { Environment = environmentName, DatabaseInstallation = database });
        }

        public void RemoveConnectionString(string customerName, string environmentName)
        {
            // Each Single throws when zero or several entries match, and in that case nothing is
            // removed.
            var installation = _settingsModel.Customers.Where(gr => gr.Name.Compare(customerName)).Single()
                .Installations.Where(gr => gr.Environment.Compare(environmentName)).Single();

            _settingsModel.Customers.Where(gr => gr.Name.Compare(customerName)).Single().Installations.Remove(installation);
        }

        internal bool NoAuth()
        {
            // Authorization is switched off only while both the user list and the group list are
            // empty.
            if (_settingsModel.ActiveDirectoryUsers.Count == 0 && _settingsModel.ActiveDirectoryGroups.Count == 0)
                return true;

            return false;
        }

        internal bool CheckAuth(string currentUserName, List<string> currentUserGroups)
        {
            if (NoAuth())
                return true;

            if (_settingsModel.ActiveDirectoryUsers.Any(u => u.Name.Compare(currentUserName)))
                return true;

            // A user is allowed if any of their group names matches any configured group.
            if (_settingsModel.ActiveDirectoryGroups.Any(u => currentUserGroups.Any(g => u.Name.Compare(g))))
                return true;

            return false;
        }

        public Models.Settings.Installation GetInstallation(string customerName, string environmentName)
        {
            var customer = _settingsModel.Customers.SingleOrDefault(gr => gr.Name.Compare(customerName));

            if (customer != null)
                return customer.Installations.SingleOrDefault(cs => cs.Environment.Compare(environmentName));

            return null;
        }

        /// <summary>
        /// Replaces the customer's installation for the given environment. For example, with Prod
        /// and Test, updating Test leaves Prod followed by the new Test object. Throws if no
        /// customer matches, and does not save.
        /// </summary>
        public void UpdateInstallation(Models.Settings.Installation installation, string customerName)
        {
            // Keeps every installation whose environment differs from the new one, including all
            // duplicates of that other environment.
            var inst = _settingsModel.Customers.First(gr => gr.Name.Compare(customerName)).Installations.Where(cs => !cs.Environment.Compare(installation.Environment)).ToList();
            _settingsModel.Customers.First(gr => gr.Name.Compare(customerName)).Installations = inst;
            _settingsModel.Customers.First(gr => gr.Name.Compare(customerName)).Installations.Add(installation);
        }
        #endregion Installations

        public void Save()
        {
            WriteToSettingsFile();
        }

        private void WriteToSettingsFile()
        {
            // Serializes the whole model and overwrites the file; JObject.ToString writes indented
            // JSON.
            var json = JObject.FromObject(_settingsModel);

            System.IO.File.WriteAllText(_filePath, json.ToString());
        }

        private void ReadFromSettingsFile()
        {
            var json = System.IO.File.ReadAllText(_filePath);

            try
            {
                // Lists or a version that come back null are filled in and written back once, so
                // older files gain the current fields.
                _settingsModel = JsonConvert.DeserializeObject<Models.SettingsModel>(json);

                var fixedFile = false;

                if (_settingsModel.Customers == null)
                {
                    _settingsModel.Customers = new List<Models.Settings.Customer>();
                    fixedFile = true;
                }

                if (_settingsModel.ActiveDirectoryGroups == null)
                {
                    _settingsModel.ActiveDirectoryGroups = new List<Models.Settings.ActiveDirectoryGroup>();
                    fixedFile = true;
                }

                if (_settingsModel.ActiveDirectoryUsers == null)
                {
                    _settingsModel.ActiveDirectoryUsers = new List<Models.Settings.ActiveDirectoryUser>();
                    fixedFile = true;
                }

                if (_settingsModel.Version == null)
                {
                    _settingsModel.Version = "2.0";
                    fixedFile = true;
                }

                if (fixedFile)
                    WriteToSettingsFile();
            }
            catch
            {
                // _settingsModel is non-null here only when deserialization succeeded and a later
                // step, such as the write, threw.
                if (_settingsModel == null)
                {
                    _settingsModel = new Models.SettingsModel
                    {
                        ActiveDirectoryGroups = new List<Models.Settings.ActiveDirectoryGroup>(),
                        ActiveDirectoryUsers = new List<Models.Settings.ActiveDirectoryUser>(),
                        Version = "2.0"
                    };
                }

                try
                {
                    // Falls back to a layout where the file is a top-level array of customers.
                    // Each has a Name and Installations, and each installation entry carries
                    // UpdateServiceAddress and Environment.
                    dynamic customers = JArray.Parse(json);

                    _settingsModel.Customers = new List<Models.Settings.Customer>();

                    foreach (var item in customers)
                    {
                        var cust = new Models.Settings.Customer
                        {
                            Name = (string)item.Name
                        };

                        foreach (dynamic cs in (JArray)item.Installations)
                        {
                            cust.Installations.Add(new Models.Settings.Installation { DatabaseInstallation = new Models.DatabaseInstallation { ServiceAddress = cs.UpdateServiceAddress }, Environment = cs.Environment });
                        }

                        _settingsModel.Customers.Add(cust);
                    }
                }
                catch
                {
                    // Any failure during the array conversion, including an empty file, leaves an
                    // empty customer list, and partly converted customers are dropped.
                    _settingsModel.Customers = new List<Models.Settings.Customer>();
                }

                // On this path the rebuilt model is written back, replacing the file's previous
                // content.
                WriteToSettingsFile();
            }
        }
    }
}
