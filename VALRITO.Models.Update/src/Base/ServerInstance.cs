namespace VALRITO.Models.Update.Base
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public sealed class ServerInstance : AbstractStringBase
    {
        /// <summary>
        /// Only the first character is used as the split separator.
        /// </summary>
        private const string INSTANCE_SPLIT = @"\";

        public ServerInstance()
        {
            _value = null;
        }

        public ServerInstance(string serverInstance)
        {
            _value = serverInstance;
        }

        /// <summary>
        /// this is required for serialization
        /// </summary>
        private ServerInstance(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Null maps to null rather than an empty wrapper, so null checks on properties still work.
        /// </summary>
        public static implicit operator ServerInstance(string serverInstance)
        {
            if (serverInstance == null)
            {
                return null;
            }

            return new ServerInstance(serverInstance);
        }

        /// <summary>
        /// A null wrapper converts to a null string, which is why String.IsNullOrEmpty accepts
        /// these types.
        /// </summary>
        public static implicit operator string(ServerInstance serverInstance)
        {
            if (serverInstance == null)
            {
                return null;
            }

            return serverInstance._value;
        }

        public override string ToString()
        {
            // Returns null when no value was set.
            return _value;
        }

        /// <summary>
        /// Returns just the hostname of the instance. So if value is: SERVER1\INSTANCE1 it will return SERVER1
        /// </summary>
        public string GetHost()
        {
            string instance = String.Empty;

            // Throws when the value is null. For "SERVER1" with no separator the whole value is
            // the host.
            if (this._value.IndexOf(INSTANCE_SPLIT) != -1)
            {
                instance = this._value.Split(INSTANCE_SPLIT[0])[0];
            }
            else
            {
                instance = this._value;
            }

            return instance;
        }
        
        /// <summary>
        /// Returns just the instance name of the server. So if value is: SERVER1\INSTANCE1 it will return INSTANCE1
        /// </summary>
        public string GetInstance()
        {
            string instance = String.Empty;

            if (this._value.IndexOf(INSTANCE_SPLIT) != -1)
            {
                // For "A\B\C" only "B" is returned; without a separator the result is an empty
                // string.
                instance = this._value.Split(INSTANCE_SPLIT[0])[1];
            }

            return instance;
        }
    }

}
