/*
 * Reports a required argument that is null or empty, naming it through ArgumentException's
 * ParamName.
 */
namespace Microsoft.Office.Lasso.Exceptions
{
    using System;

    public class CannotBeNullException : ArgumentException
    {
        private const string CannotBeNull = "Argument cannot be null";

        public CannotBeNullException(string name)
            : base(CannotBeNull, name)
        {
        }
    }
}
