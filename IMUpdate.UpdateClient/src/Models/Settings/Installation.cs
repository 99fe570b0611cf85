namespace IMUpdate.UpdateClient.Models.Settings
{
    /// <summary>
    /// One environment of a customer (e.g. Prod or Test).
    /// </summary>
    public class Installation
    {
        public string Environment { get; set; }
        public DatabaseInstallation DatabaseInstallation { get; set; }
    }
}
