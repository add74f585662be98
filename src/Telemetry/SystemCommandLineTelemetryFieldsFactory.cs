using System.CommandLine;
using System.CommandLine.Parsing;

namespace Microsoft.Office.Lasso.Telemetry
{
    /// <summary>
    /// Remembers the command that System.CommandLine parsing selected and turns the options and
    /// arguments the user gave it into event fields.
    /// </summary>
    public static class SystemCommandLineTelemetryFieldsFactory
    {
        private static CommandResult? _commandResult;

        /// <summary>
        /// Null until a parse result has been given.
        /// </summary>
        public static string? SelectedCommandName => _commandResult?.Command.Name;

        public static void SetSelectedCommand(ParseResult? parseResult)
        {
            _commandResult = parseResult?.CommandResult;
        }

        /// <summary>
        /// Adds one field per given option (under its name without leading dashes) and argument
        /// (under its name), leaving out the names in skipFields; a flag's value is "true".
        /// </summary>
        public static void DecorateFields(EventData eventData, IEnumerable<string> skipFields)
        {
            foreach (var child in _commandResult?.Children ?? [])
            {
                var (name, isImplicit) = child switch
                {
                    OptionResult option => (option.Option.Name.TrimStart('-', '/'), option.Implicit),
                    ArgumentResult argument => (argument.Argument.Name, argument.Implicit),
                    _ => (null, true)
                };
                if (name is null || isImplicit || skipFields.Contains(name))
                {
                    continue;
                }
                var values = child.Tokens.Select(token => token.Value).ToList();
                eventData.Add(name, values.Count == 0 ? "true" : string.Join(",", values));
            }
        }
    }
}
