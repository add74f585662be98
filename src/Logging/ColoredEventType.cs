/*
 * Success and SubInfo get their own console colors; Default keeps level coloring.
 */
namespace Microsoft.Office.Lasso.Logging;

public enum ColoredEventType
{
    Default,
    Success,
    SubInfo,
}
