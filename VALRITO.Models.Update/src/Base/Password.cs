/*
 * Wraps a password as a string-like value with implicit conversions both ways. Serialization reads
 * and writes the single "Value" entry through the base class.
 */
namespace VALRITO.Models.Update.Base
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public sealed class Password : AbstractStringBase
    {
        /// <summary>
        /// A default instance holds null, which converts back to a null string.
        /// </summary>
        public Password()
        {
            _value = null;
        }

        public Password(string password)
        {
            _value = password;
        }

        /// <summary>
        /// this is required for serialization
        /// </summary>
        private Password(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Null input gives a null reference, not a Password that holds null.
        /// </summary>
        public static implicit operator Password(string password)
        {
            if (password == null)
            {
                return null;
            }

            return new Password(password);
        }

        /// <summary>
        /// Account.IsValid depends on this: a null Password becomes null, which
        /// String.IsNullOrEmpty reports as missing.
        /// </summary>
        public static implicit operator string(Password password)
        {
            if (password == null)
            {
                return null;
            }

            return password._value;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
