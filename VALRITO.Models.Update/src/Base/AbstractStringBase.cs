namespace VALRITO.Models.Update.Base
{
    using Converter;
    using Newtonsoft.Json;
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The JSON converter writes these wrappers as plain strings, while binary serialization stores
    /// the single "Value" entry.
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(TreatAsStringConverter))]
    public abstract class AbstractStringBase : ISerializable
    {
        protected string _value;

        public AbstractStringBase()
        { }

        /// <summary>
        /// this is required for serialization
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The key "Value" must match the one read in the deserialization constructor.
            info.AddValue("Value", _value);
        }

        /// <summary>
        /// this is required for serialization
        /// </summary>
        public AbstractStringBase(SerializationInfo info, StreamingContext context)
        {
            // Derived sealed classes pass their own deserialization constructor on to this one.
            _value = (string)info.GetValue("Value", typeof(string));
        }
    }
}
