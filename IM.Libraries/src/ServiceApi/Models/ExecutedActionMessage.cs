namespace IM.Libraries.ServiceApi.Models
{
    /// <summary>
    /// The outcome of an action: whether it succeeded and what it said.
    /// </summary>
    public class ExecutedActionMessage
    {
        public bool StatusOk { get; set; }
        public string Message { get; set; }
    }
}
