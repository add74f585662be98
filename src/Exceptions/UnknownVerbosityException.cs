/*
 * Carries a caller-supplied message, for example the unhandled log level reported by
 * VerbosityFromMSLogLevel.
 */
using System;

namespace Microsoft.Office.Lasso.Exceptions
{
    [Serializable]
    public class UnknownVerbosityException : Exception
    {
        public UnknownVerbosityException(string message) :
            base(message)
        {
        }
    }
}
