/*
 * Produces console row highlighting rules that cover every color.
 */
namespace Microsoft.Office.Lasso.Interfaces
{
    using System.Collections.Generic;
    using global::NLog.Targets;

    public interface IForegroundColorRowHighlightingRuleGenerator
    {
        IEnumerable<ConsoleRowHighlightingRule> GenerateForAllColors();
    }
}
