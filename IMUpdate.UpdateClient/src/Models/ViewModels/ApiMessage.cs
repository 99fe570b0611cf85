namespace IMUpdate.UpdateClient.Models.ViewModels
{
    /// <summary>
    /// The outcome of a call to the update service, shown on the page.
    /// </summary>
    public class ApiMessage
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
