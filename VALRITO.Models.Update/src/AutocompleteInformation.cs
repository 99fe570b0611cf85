/*
 * Pairs a value with a text that describes it.
 */
namespace VALRITO.Models.Update
{
    using System;

    [Serializable]
    public class AutocompleteInformation
    {
        public string Value { get; set; }
        public string Description { get; set; }
    }
}
