/*
 * Checks that an account has both a user name and a password. The out overload returns a message
 * for the failed check, and the plain overload just discards that message.
 */
namespace VALRITO.Models.Update
{
    using Base;
    using Generic.Base.Windows;
    using System;

    [Serializable]
    public class Account
    {
        public DomainUser Name { get; set; }
        public Password Password { get; set; }

        public bool IsValid()
        {
            string output;
            return IsValid(out output);
        }

        public bool IsValid(out string error)
        {
            error = String.Empty;

            if (String.IsNullOrEmpty(Name))
            {
                error = "Name is null or empty";
            }

            // If both values are empty, this message replaces the name message.
            if (String.IsNullOrEmpty(Password))
            {
                error = "Password is null or empty";
            }

            // Valid only when neither check set a message.
            return String.IsNullOrEmpty(error);
        }
    }
}
