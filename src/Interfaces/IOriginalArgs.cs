/*
 * Exposes the command-line arguments and a debug flag.
 */
namespace Microsoft.Office.Lasso.Interfaces
{
    using System.Collections.Generic;

    public interface IOriginalArgs
    {
        IEnumerable<string> Args { get; }

        bool Debug { get; }
    }
}
