/*
 * Wraps an environment name as a string-like value. It converts implicitly to and from string and
 * serializes through the single "Value" entry that the base class writes.
 */
namespace VALRITO.Models.Update.Base
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public sealed class Environment : AbstractStringBase
    {
        public Environment()
        {
            _value = null;
        }

        public Environment(string environment)
        {
            _value = environment;
        }

        /// <summary>
        /// this is required for serialization
        /// </summary>
        private Environment(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// A null string yields a null reference rather than an empty wrapper, so assigning null
        /// keeps the property null.
        /// </summary>
        public static implicit operator Environment(string environment)
        {
            if (environment == null)
            {
                return null;
            }

            return new Environment(environment);
        }

        /// <summary>
        /// A null wrapper converts to null, so String.IsNullOrEmpty on a missing environment
        /// returns true instead of throwing.
        /// </summary>
        public static implicit operator string(Environment environment)
        {
            if (environment == null)
            {
                return null;
            }

            return environment._value;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
