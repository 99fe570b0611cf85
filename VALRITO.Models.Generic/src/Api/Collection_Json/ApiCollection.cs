namespace VALRITO.Models.Generic.Api.Collection_Json
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections;
    using System.Linq;

    /// <summary>
    /// The body of every answer of a service API: a collection with its items or its error.
    /// </summary>
    [Serializable]
    public class ApiCollection
    {
        public Collection Collection { get; set; }

        /// <summary>
        /// Reads the Data of the first item as T; the default of T when there is no item. A list
        /// is read from every item, as a service answers a list with one item for each element.
        /// </summary>
        public T ToObject<T>()
        {
            if (Collection != null && Collection.Items != null && typeof(IList).IsAssignableFrom(typeof(T)) && !typeof(JToken).IsAssignableFrom(typeof(T))
                && !(Collection.Items.Count == 1 && Collection.Items[0].Data is JArray))
            {
                return new JArray(Collection.Items.Select(i => i.Data == null ? JValue.CreateNull() : JToken.FromObject(i.Data))).ToObject<T>();
            }

            if (Collection == null || Collection.Items == null || Collection.Items.Count == 0 || Collection.Items[0].Data == null)
            {
                return default(T);
            }

            object data = Collection.Items[0].Data;
            if (data is T)
            {
                return (T)data;
            }

            JToken token = data as JToken ?? JToken.FromObject(data);
            return token.ToObject<T>();
        }
    }
}
