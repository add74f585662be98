/*
 * Chooses console highlight colors that stay readable on a given background color.
 * SelectBackgroundCompatibleHighlightColors sorts the background into one of three groups to pick
 * error and warning colors. It then asks two helpers for the success and sub-info colors and packs
 * all four into a ContrastingColorSelection. A background that none of the switches lists, such as
 * NoChange, yields NoChange for every role.
 */
using NLog.Targets;

namespace Microsoft.Office.Lasso.Logging
{
    internal class ConsoleOutputColorMatcher
    {
        internal static ContrastingColorSelection SelectBackgroundCompatibleHighlightColors(ConsoleOutputColor backgroundColor)
        {
            // Both colors start as NoChange, so a background that matches no case below leaves the
            // console's own error and warning colors in place.
            ConsoleOutputColor errorLogColor = ConsoleOutputColor.NoChange;
            ConsoleOutputColor warnLogColor = ConsoleOutputColor.NoChange;
            
            switch (backgroundColor)
            {
                // Dark and blue backgrounds get red errors and yellow warnings. For example, Black
                // yields Red and Yellow here, plus Green for success and DarkGray for sub-info
                // from the helpers.
                case ConsoleOutputColor.Black:
                case ConsoleOutputColor.DarkBlue:
                case ConsoleOutputColor.DarkGreen:
                case ConsoleOutputColor.DarkCyan:
                case ConsoleOutputColor.DarkGray:
                case ConsoleOutputColor.Blue:
                    {
                        errorLogColor = ConsoleOutputColor.Red;
                        warnLogColor = ConsoleOutputColor.Yellow;
                        break;
                    }
                // Red and magenta backgrounds get cyan errors, so error text does not share the
                // background's hue; warnings stay yellow.
                case ConsoleOutputColor.DarkRed:
                case ConsoleOutputColor.DarkMagenta:
                case ConsoleOutputColor.Red:
                case ConsoleOutputColor.Magenta:
                    {
                        errorLogColor = ConsoleOutputColor.Cyan;
                        warnLogColor = ConsoleOutputColor.Yellow;
                        break;
                    }
                // Light backgrounds, Yellow among them, where a yellow warning would match the
                // background, get red errors and blue warnings.
                case ConsoleOutputColor.DarkYellow:
                case ConsoleOutputColor.Gray:
                case ConsoleOutputColor.Green:
                case ConsoleOutputColor.Cyan:
                case ConsoleOutputColor.Yellow:
                case ConsoleOutputColor.White:
                    {
                        errorLogColor = ConsoleOutputColor.Red;
                        warnLogColor = ConsoleOutputColor.Blue;
                        break;
                    }
            }

            return new ContrastingColorSelection
            {
                ErrorColor = errorLogColor,
                WarningColor = warnLogColor,
                SuccessColor = PickSuccessColor(backgroundColor),
                SubInfoColor = PickSubinfoColor(backgroundColor),
            };
        }

        /// <summary>
        /// Maps each of the sixteen concrete colors to Green, DarkBlue or White. Green-family
        /// backgrounds get DarkBlue, so success text is not green on green. For example, Cyan
        /// returns DarkBlue and Red returns White.
        /// </summary>
        private static ConsoleOutputColor PickSuccessColor(ConsoleOutputColor backgroundColor)
        {
            switch (backgroundColor)
            {
                case ConsoleOutputColor.Black:
                case ConsoleOutputColor.DarkCyan:
                case ConsoleOutputColor.DarkMagenta:
                case ConsoleOutputColor.Gray:
                case ConsoleOutputColor.DarkGray:
                case ConsoleOutputColor.Magenta:
                case ConsoleOutputColor.Yellow:
                case ConsoleOutputColor.White:
                    {
                        return ConsoleOutputColor.Green;
                    }
                case ConsoleOutputColor.DarkGreen:
                case ConsoleOutputColor.DarkYellow:
                case ConsoleOutputColor.Green:
                case ConsoleOutputColor.Cyan:
                    return ConsoleOutputColor.DarkBlue;
                case ConsoleOutputColor.DarkBlue:
                case ConsoleOutputColor.DarkRed:
                case ConsoleOutputColor.Blue:
                case ConsoleOutputColor.Red:
                    return ConsoleOutputColor.White;
                // Reached only for NoChange or any value outside the sixteen colors listed above.
                default:
                    return ConsoleOutputColor.NoChange;
            }
        }

        /// <summary>
        /// Returns Gray on mid and dark backgrounds and DarkGray on light ones. Black sits in the
        /// second group, so sub-info on a black background is DarkGray, not Gray.
        /// </summary>
        private static ConsoleOutputColor PickSubinfoColor(ConsoleOutputColor backgroundColor)
        {
            switch (backgroundColor)
            {
                case ConsoleOutputColor.DarkBlue:
                case ConsoleOutputColor.DarkGreen:
                case ConsoleOutputColor.DarkCyan:
                case ConsoleOutputColor.DarkRed:
                case ConsoleOutputColor.DarkMagenta:
                case ConsoleOutputColor.DarkGray:
                case ConsoleOutputColor.Blue:
                case ConsoleOutputColor.Red:
                case ConsoleOutputColor.Magenta:
                    {
                        return ConsoleOutputColor.Gray;
                    }
                case ConsoleOutputColor.Black:
                case ConsoleOutputColor.DarkYellow:
                case ConsoleOutputColor.Gray:
                case ConsoleOutputColor.Green:
                case ConsoleOutputColor.Cyan:
                case ConsoleOutputColor.Yellow:
                case ConsoleOutputColor.White:
                    {
                        return ConsoleOutputColor.DarkGray;
                    }
                default:
                    return ConsoleOutputColor.NoChange;
            }
        }
    }
}
