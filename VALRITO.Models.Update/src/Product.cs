/*
 * Describes a customer product: its id, full and short customer names, product key and the
 * database it uses.
 */
using VALRITO.Models.Update.Types;

namespace VALRITO.Models.Update
{

    public class Product
    {
        #region Properties

        public int ProductId { get; set; }
        public string CustomerName { get; set; }
        public string ShortCustomerName { get; set; }
        public string ProductKey { get; set; }
        public Database Database { get; set; }

        #endregion
    }
}
