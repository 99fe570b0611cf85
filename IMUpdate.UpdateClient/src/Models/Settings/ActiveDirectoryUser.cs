namespace IMUpdate.UpdateClient.Models.Settings
{
    public class ActiveDirectoryUser
    {
        /// <summary>
        /// Matched with Compare against the current user's name in CheckAuth.
        /// </summary>
        public string Name { get; set; }
    }
}
