/*
 * Event data reporting a command's boolean outcome, with an optional error flag and exception; the
 * values are fixed at construction.
 */
using System;

namespace ElteTo.Util
{
    public class BooleanCommandEventArgs : EventArgs
    {
        #region properties
        public bool Succeeded { get; private set; }
        public bool HasError { get; private set; }
        public Exception Exception { get; private set; }
        
        #endregion

        /// <summary>
        /// Only isSuccess is required; HasError defaults to false and Exception to null.
        /// </summary>
        public BooleanCommandEventArgs(bool isSuccess, bool hasError = false, Exception ex = null)
        {
            this.Succeeded = isSuccess;
            this.HasError = hasError;
            this.Exception = ex;
        }
    }
}
