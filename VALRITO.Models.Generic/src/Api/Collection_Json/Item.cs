/*
 * One item of a collection, holding a data value.
 */
namespace VALRITO.Models.Generic.Api.Collection_Json
{
    using System;

    [Serializable]
    public class Item
    {
        public object Data { get; set; }
    }
}
