namespace IMUpdate.UpdateClient.Models.Settings
{
    public class ActiveDirectoryGroup
    {
        /// <summary>
        /// Matched with Compare against the user's group names in CheckAuth.
        /// </summary>
        public string Name { get; set; }
    }
}
