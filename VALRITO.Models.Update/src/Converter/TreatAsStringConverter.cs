namespace VALRITO.Models.Update.Converter
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// Writes a string wrapper (Password, ServerInstance, Environment) as a plain JSON string and
    /// reads it back through the wrapper's string constructor.
    /// </summary>
    public class TreatAsStringConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Base.AbstractStringBase).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            return Activator.CreateInstance(objectType, reader.Value.ToString());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
