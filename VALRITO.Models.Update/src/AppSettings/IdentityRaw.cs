/*
 * Carries a whole identity element as an XmlNode, targeting the same XPath as the structured
 * Identity setting.
 */
namespace VALRITO.Models.Update.AppSettings
{
    using System;
    using System.Xml;

    [Serializable]
    public class IdentityRaw : AppSetting
    {
        public IdentityRaw()
        {
            XmlPath = "//configuration/system.web/identity";
        }
        
        public XmlNode XmlNode { get; set; }
    }
}
