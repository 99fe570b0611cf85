namespace VALRITO.Models.Generic.Api.Collection_Json
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class Collection
    {
        public string Version { get; set; }
        public List<Item> Items { get; set; }
        /// <summary>
        /// Set instead of the items when the call failed.
        /// </summary>
        public Error Error { get; set; }
    }
}
