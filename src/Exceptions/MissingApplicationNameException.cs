/*
 * Signals that the command-line application has no Name, and the fixed message tells the caller to
 * set app.Name.
 */
namespace Microsoft.Office.Lasso.Exceptions
{
    using System;

    public class MissingApplicationNameException : Exception
    {
        private const string MissingNameMessage = "The command line application 'Name' property is null or empty. " +
                                            "Your cli needs to have a name." +
                                            "To do this: set the app.Name property";

        public MissingApplicationNameException() : base(MissingNameMessage)
        {
        }
    }
}
