namespace IMUpdate.UpdateClient.Models.ViewModels
{
    /// <summary>
    /// The version of one package of an uploaded version.
    /// </summary>
    public class TypeVersion
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
