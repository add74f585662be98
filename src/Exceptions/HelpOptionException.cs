/*
 * Raised when an application declares its own help option, because the library already configures
 * one.
 */
namespace Microsoft.Office.Lasso.Exceptions
{
    using System;

    public class HelpOptionException : Exception
    {
        private const string HelpMessage = "When using Lasso do not declare your own help option. One is configured for you :)";

        public HelpOptionException() : base(HelpMessage)
        {
        }
    }
}
