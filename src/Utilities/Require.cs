/*
 * Provides argument guards that each return the checked value, so a caller can check and assign in
 * one expression. Null is rejected first through NotNull, and then the string checks reject empty
 * or blank text.
 */
using Microsoft.Office.Lasso.Exceptions;
using Microsoft.Office.Lasso.Properties;

namespace Microsoft.Office.Lasso.Utilities;

/// <summary>
/// Argument checks: null throws CannotBeNullException, empty or white space an ArgumentException.
/// </summary>
internal static class Require
{
    public static T NotNull<T>(T? value, string? name = null) where T : class
    {
        // Without a name, the exception names "value", this method's own parameter, rather than
        // the caller's argument.
        return value ?? throw new CannotBeNullException(name ?? nameof(value));
    }

    public static string NotNullAndNotEmpty(string? value, string? name = null)
    {
        NotNull(value, name);
        if (value!.Length == 0)
        {
            // With a name, the message is formatted with it and the name becomes the exception's
            // ParamName; without one, a fixed message is used.
            throw new ArgumentException(name is null
                ? Resources.ErrorHandling_VerifyArgumentNotNullNorEmpty_Argument_should_not_be_empty
                : string.Format(Resources.ErroHandling_VerifyArgument, name), name);
        }
        return value;
    }

    public static string StringNotNullAndNotWhiteSpace(string? value)
    {
        NotNull(value);
        // Text such as "  " passes NotNull but fails here, and no parameter name is reported.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(Resources.ErrorHandling_VerifyStringNotNullNorWhiteSpace);
        }
        return value!;
    }
}
