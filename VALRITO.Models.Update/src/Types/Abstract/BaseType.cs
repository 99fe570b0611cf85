namespace VALRITO.Models.Update.Types.Abstract
{
    using System;

    [Serializable]
    public abstract class BaseType
    {
        /// <summary>
        /// Version of the component being installed.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// This is the user who will install the DACPAC for the database, copy over web / windows service files.
        /// </summary>
        /// <remarks>That is the user of the IIS pool / windows service</remarks>
        public Account Account { get; set; }
        /// <summary>
        /// Name of the package file to install from.
        /// </summary>
        public string Filename { get; set; }
    }
}
