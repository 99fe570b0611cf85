using System.Collections.Generic;

namespace IMUpdate.UpdateClient.Models
{
    /// <summary>
    /// The content of the application configuration file (app.im.json).
    /// </summary>
    public class SettingsModel
    {
        public string Version { get; set; }
        public List<Settings.Customer> Customers { get; set; }
        public List<Settings.ActiveDirectoryUser> ActiveDirectoryUsers { get; set; }
        public List<Settings.ActiveDirectoryGroup> ActiveDirectoryGroups { get; set; }
    }
}
