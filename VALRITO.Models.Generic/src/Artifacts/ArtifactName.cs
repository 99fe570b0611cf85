/*
 * Wraps a name string as its own type that converts to and from string and is written to JSON as a
 * bare string.
 */
namespace VALRITO.Models.Generic.Artifacts
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// The name of an artifact, written in JSON as a plain string.
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(PlainStringConverter))]
    public sealed class ArtifactName
    {
        private readonly string _value;

        public ArtifactName(string name)
        {
            _value = name;
        }

        /// <summary>
        /// A string needs an explicit cast to become a name, while a name turns back into a string
        /// implicitly; null stays null both ways.
        /// </summary>
        public static explicit operator ArtifactName(string name)
        {
            return name == null ? null : new ArtifactName(name);
        }

        public static implicit operator string(ArtifactName name)
        {
            return name == null ? null : name._value;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
