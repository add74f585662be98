/*
 * Raised when an application declares its own version option, because the library already supplies
 * one.
 */
namespace Microsoft.Office.Lasso.Exceptions
{
    using System;

    public class VersionOptionException : Exception
    {
        private const string VersionMessage = "When using Lasso do not declare your own version option. One is configured for you :)";

        public VersionOptionException() : base(VersionMessage)
        {
        }
    }
}
