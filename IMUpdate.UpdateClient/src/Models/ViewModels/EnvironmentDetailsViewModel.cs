using System;
using System.Collections.Generic;

namespace IMUpdate.UpdateClient.Models.ViewModels
{
    public class EnvironmentDetailsViewModel
    {
        public string CustomerName { get; set; }
        public string Environment { get; set; }
        public Version HighestVersionAvailable { get; set; }
        public List<TypeVersion> Versions { get; set; }
        /// <summary>
        /// Versions as JSON, encoded for a JavaScript string.
        /// </summary>
        public string VersionsJson { get; set; }
        public bool UpdateServiceIsAlive { get; set; }
        public Settings.Installation Installation { get; set; }
    }
}
