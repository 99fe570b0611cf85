using System.Collections.Generic;

namespace IMUpdate.UpdateClient.Models.Settings
{
    public class Customer
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public List<Installation> Installations { get; set; }

        /// <summary>
        /// Starts empty, yet a file holding "Installations": null still sets it to null.
        /// </summary>
        public Customer()
        {
            Installations = new List<Installation>();
        }
    }
}
