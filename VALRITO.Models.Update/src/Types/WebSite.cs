/*
 * Carries only the name of a web site.
 */
namespace VALRITO.Models.Update.Types
{
    using System;

    [Serializable]
    public class WebSite
    {
        public string Name { get; set; }
    }
}
