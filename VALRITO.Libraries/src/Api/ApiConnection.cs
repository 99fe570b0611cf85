/*
 * Splits a connection string on semicolons into name=value parts and keeps the values named URI
 * and X-ApiKey, ignoring case.
 */
namespace VALRITO.Libraries.Api
{
    using System;

    /// <summary>
    /// The address of a service API and its key, read from "URI=...;X-ApiKey=...".
    /// </summary>
    public class ApiConnection
    {
        public string Uri { get; set; }
        public string ApiKey { get; set; }

        public ApiConnection(string connectionString)
        {
            // Empty parts from doubled or trailing semicolons are dropped, unknown names are
            // ignored, and a repeated name overwrites the earlier value.
            foreach (string part in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits a part, so a value may itself contain '='.
                int index = part.IndexOf('=');
                string name = index == -1 ? part.Trim() : part.Substring(0, index).Trim();
                string value = index == -1 ? String.Empty : part.Substring(index + 1).Trim();

                if (String.Equals(name, "URI", StringComparison.OrdinalIgnoreCase))
                {
                    Uri = value;
                }
                else if (String.Equals(name, "X-ApiKey", StringComparison.OrdinalIgnoreCase))
                {
                    ApiKey = value;
                }
            }
        }
    }
}
