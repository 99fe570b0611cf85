namespace VALRITO.Models.Update.IM.Config
{
    using System;
    using VALRITO.Models.Update.Types;

    [Serializable]
    public class SystemParameter
    {
        public String Key { get; set; }
        public String Value { get; set; }
        public String DataType { get; set; }
        public String Description { get; set; }
        /// <summary>
        /// The IMConfig database the parameter is stored in.
        /// </summary>
        public Database Database { get; set; }
    }
}
