/*
 * Holds a service entry's endpoint list. Both the constructor and the list are private, so outside
 * code can neither create instances nor reach the endpoints directly.
 */
namespace VALRITO.Models.Update.AppSettings
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class Service : AppSetting
    {
        private Service()
        {
            EndPoints = new List<EndPoint>();
        }

        private List<EndPoint> EndPoints { get; set; }
    }
}
