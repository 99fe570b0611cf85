/*
 * Reports whether a request succeeded, along with a message text.
 */
namespace VALRITO.Models.Update.Artifacts
{
    using System;

    public class RequestStatus
    {
        #region Properties

        public Boolean StatusOk { get; set; }
        public String Message { get; set; }


        #endregion
    }
}
