/*
 * Describes one WCF service endpoint by name and address, found through the system.serviceModel
 * XPath set at construction.
 */
namespace VALRITO.Models.Update.AppSettings
{
    using System;

    [Serializable]
    public class EndPoint : AppSetting
    {
        public EndPoint()
        {
            XmlPath = "//system.serviceModel/services/service/endpoint";
        }

        public String Name { get; set; }
        public String Address { get; set; }
    }
}
