/*
 * Reports an Aria tenant token that could not be resolved to a tenant, appending the caller's
 * details after a newline.
 */
namespace Microsoft.Office.Lasso.Exceptions
{
    using System;

    public class InvalidAriaTenantTokenException : Exception
    {
        private const string InvalidTokenMessage = "The Aria token used couldn't be resolved to an existing tenant. (Fake tokens cannot be used for testing at this time)";


        public InvalidAriaTenantTokenException(string info)
            : base($"{InvalidTokenMessage}\n{info}")
        {
        }
    }
}
