using VALRITO.Models.Update.Types;

namespace IMUpdate.UpdateClient.Models
{
    /// <summary>
    /// Where an installation's update service answers and which IMConfig database it serves.
    /// </summary>
    public class DatabaseInstallation
    {
        public string ServiceAddress { get; set; }
        public Database Database { get; set; }
    }
}
