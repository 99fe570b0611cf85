/*
 * Gathers the settings to apply to one configuration file: connection strings, service endpoints,
 * appSettings entries and an identity section.
 */
namespace VALRITO.Models.Update.AppSettings
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class AppConfig
    {
        public AppConfig()
        {
            ConnectionStrings = new List<ConnectionString>();
            EndPoints = new List<EndPoint>();
        }

        public string Filename { get; set; }
        public List<ConnectionString> ConnectionStrings { get; set; }
        public List<EndPoint> EndPoints { get; set; }
        /// <summary>
        /// The constructor does not create this list, unlike the two above, so it stays null until
        /// assigned.
        /// </summary>
        public List<Add> AppSettings { get; set; }
        public Identity Identity { get; set; }
    }
}
