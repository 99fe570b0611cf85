/*
 * Describes one appSettings key/value entry, which is found in a config file by the XPath its
 * constructor sets.
 */
namespace VALRITO.Models.Update.AppSettings
{
    using System;

    [Serializable]
    public class Add : AppSetting
    {
        public Add()
        {
            XmlPath = "//configuration/appSettings/add";
        }

        public String Key { get; set; }
        public String Value { get; set; }
    }
}
