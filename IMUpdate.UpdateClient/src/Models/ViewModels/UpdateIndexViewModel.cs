using System;
using System.Collections.Generic;

namespace IMUpdate.UpdateClient.Models.ViewModels
{
    public class UpdateIndexViewModel
    {
        /// <summary>
        /// Null when no version has been uploaded.
        /// </summary>
        public Version HighestVersionAvailable { get; set; }
        public List<Settings.Customer> Customers { get; set; }
    }
}
