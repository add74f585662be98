/*
 * Holds a copy of the raw command-line arguments together with the --debug flag, registered as a
 * singleton for other services.
 */
using Microsoft.Office.Lasso.Interfaces;

namespace Microsoft.Office.Lasso;

public class OriginalArgs : IOriginalArgs
{
    public OriginalArgs(IEnumerable<string> args, bool debug)
    {
        Args = new List<string>(args);
        Debug = debug;
    }

    public IEnumerable<string> Args { get; }

    public bool Debug { get; }
}
