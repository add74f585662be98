/*
 * Holds the four console colors chosen for one background, one for each kind of highlighted
 * output; the matcher may leave any of them as NoChange.
 */
using NLog.Targets;

namespace Microsoft.Office.Lasso.Logging
{
    internal sealed class ContrastingColorSelection
    {
        internal ConsoleOutputColor ErrorColor { get; set; }
        internal ConsoleOutputColor WarningColor { get; set; }
        internal ConsoleOutputColor SuccessColor { get; set; }
        internal ConsoleOutputColor SubInfoColor { get; set; }
    }
}
