/*
 * Describes one connectionStrings entry with its name, value and provider. The entry is found in a
 * config file by the XPath the constructor sets.
 */
namespace VALRITO.Models.Update.AppSettings
{
    using System;

    [Serializable]
    public class ConnectionString : AppSetting
    {
        public ConnectionString()
        {
            XmlPath = "//configuration/connectionStrings/add";
        }

        public String Name { get; set; }
        public String Value { get; set; }

        public string ProviderName { get; set; }
    }
}
