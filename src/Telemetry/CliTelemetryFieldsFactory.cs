using McMaster.Extensions.CommandLineUtils;

namespace Microsoft.Office.Lasso.Telemetry
{
    /// <summary>
    /// Remembers the command that McMaster parsing selected and turns the options and arguments
    /// the user gave it into event fields.
    /// </summary>
    public static class CliTelemetryFieldsFactory
    {
        private static CommandLineApplication? _selectedCommand;

        /// <summary>
        /// Null until parsing has selected a command.
        /// </summary>
        public static string? SelectedCommandName => _selectedCommand?.Name;

        public static void SetSelectedCommand(CommandLineApplication? command)
        {
            _selectedCommand = command;
        }

        /// <summary>
        /// Adds one field per given option (under its long name) and argument (under its name),
        /// leaving out the names in skipFields.
        /// </summary>
        public static void DecorateFields(EventData eventData, IEnumerable<string> skipFields)
        {
            if (_selectedCommand is null)
            {
                return;
            }

            var fields = _selectedCommand.GetOptions()
                .Where(option => option.HasValue())
                .Select(option => (name: option.LongName ?? option.ShortName ?? option.SymbolName, values: option.Values))
                .Concat(_selectedCommand.Arguments
                    .Where(argument => argument.Values.Count > 0)
                    .Select(argument => (name: argument.Name, values: argument.Values)));

            foreach (var (name, values) in fields)
            {
                if (name is not null && !skipFields.Contains(name))
                {
                    eventData.Add(name, string.Join(",", values));
                }
            }
        }
    }
}
