namespace VALRITO.Models.Generic.Base.Windows
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// A Windows account written as "DOMAIN\user"; a name without a domain has an empty domain.
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(PlainStringConverter))]
    public sealed class DomainUser
    {
        private const char DOMAIN_SPLIT = '\\';
        private readonly string _value;

        public DomainUser(string domainUser)
        {
            _value = domainUser;
        }

        public static implicit operator DomainUser(string domainUser)
        {
            return domainUser == null ? null : new DomainUser(domainUser);
        }

        public static implicit operator string(DomainUser domainUser)
        {
            return domainUser == null ? null : domainUser._value;
        }

        public string GetDomain()
        {
            // For example "CORP\ann" gives "CORP", while "ann" has no backslash and gives an empty
            // domain.
            int index = _value.IndexOf(DOMAIN_SPLIT);
            return index == -1 ? String.Empty : _value.Substring(0, index);
        }

        public string GetUser()
        {
            // With no backslash IndexOf gives -1, so the substring starts at 0 and the whole value
            // is the user; both "ann" and "CORP\ann" give "ann".
            return _value.Substring(_value.IndexOf(DOMAIN_SPLIT) + 1);
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
