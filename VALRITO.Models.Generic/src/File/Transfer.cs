namespace VALRITO.Models.Generic.File
{
    using System;

    /// <summary>
    /// A file sent in a message body.
    /// </summary>
    [Serializable]
    public class Transfer
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
    }
}
