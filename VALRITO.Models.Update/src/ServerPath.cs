/*
 * Names a path on a server together with the account that goes with it.
 */
namespace VALRITO.Models.Update
{
    using System;

    [Serializable]
    public class ServerPath
    {
        public Account Account { get; set; }
        public string Server { get; set; }
        public string Path { get; set; }
    }
}
