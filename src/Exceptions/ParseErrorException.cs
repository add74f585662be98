/*
 * Turns a System.CommandLine parse error list into one exception whose message holds every error,
 * each ending with a period and a newline.
 */
namespace Microsoft.Office.Lasso.Exceptions
{
    using System;
    using System.Collections.Generic;
    using System.CommandLine.Parsing;

    internal class ParseErrorException : Exception
    {
        public ParseErrorException(IReadOnlyList<ParseError> parseErrors) : base(GetMessage(parseErrors))
        {
        }

        private static string GetMessage(IReadOnlyList<ParseError> parseErrors)
        {
            string message = string.Empty;
            foreach (ParseError parseError in parseErrors)
            {
                // For errors "A" and "B" this gives "A." + NewLine + "B." + NewLine; an empty list
                // leaves the message empty.
                message += parseError.Message +"."+ Environment.NewLine;
            }

            return message;
        }
    }
}
