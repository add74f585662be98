/*
 * Returns the executing assembly's version as text, or an empty string when it has none or reading
 * it throws.
 */
using System;
using System.Reflection;

namespace Microsoft.Office.Lasso;

// ReSharper disable once InconsistentNaming
public static class Version
{
    public static string LassoVersion()
    {
        try
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
