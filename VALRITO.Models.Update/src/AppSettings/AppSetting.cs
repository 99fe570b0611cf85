/*
 * Base for config entries: each has an XPath locating its element and an action to apply.
 */
namespace VALRITO.Models.Update.AppSettings
{
    using Interface;
    using System;

    [Serializable]
    public abstract class AppSetting : IAppSetting
    {
        public string XmlPath { get; set; }
        public SettingsAction Action { get; set; }
    }
}
