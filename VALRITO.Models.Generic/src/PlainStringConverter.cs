namespace VALRITO.Models.Generic
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// Writes a string wrapper as a plain JSON string and reads it back through the wrapper's
    /// string constructor.
    /// </summary>
    internal class PlainStringConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader.Value == null ? null : Activator.CreateInstance(objectType, reader.Value.ToString());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
