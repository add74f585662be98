/*
 * Translates System.ConsoleColor into NLog's ConsoleOutputColor so the console's current colors
 * can be used in highlighting rules.
 */
namespace Microsoft.Office.Lasso.Logging;

using System;
using global::NLog.Targets;

internal static class SystemConsoleColorToNLogColorConverter
{

    /// <summary>
    /// Each of the sixteen named ConsoleColor values maps to the NLog color of the same name, and
    /// the trailing numbers are their numeric values. Any other value, such as an integer cast
    /// outside 0 to 15, gives NoChange, which leaves that color as it is when used in a rule.
    /// </summary>
    internal static ConsoleOutputColor ConsoleColorToConsoleOutputColor(ConsoleColor color) => color switch
    {
        ConsoleColor.Black => ConsoleOutputColor.Black, //0
        ConsoleColor.DarkBlue => ConsoleOutputColor.DarkBlue, //1
        ConsoleColor.DarkGreen => ConsoleOutputColor.DarkGreen, //2
        ConsoleColor.DarkCyan => ConsoleOutputColor.DarkCyan, //3
        ConsoleColor.DarkRed => ConsoleOutputColor.DarkRed, //4
        ConsoleColor.DarkMagenta => ConsoleOutputColor.DarkMagenta, //5
        ConsoleColor.DarkYellow => ConsoleOutputColor.DarkYellow, //6
        ConsoleColor.Gray => ConsoleOutputColor.Gray, //7
        ConsoleColor.DarkGray => ConsoleOutputColor.DarkGray, //8
        ConsoleColor.Blue => ConsoleOutputColor.Blue, //9
        ConsoleColor.Green => ConsoleOutputColor.Green, //10
        ConsoleColor.Cyan => ConsoleOutputColor.Cyan, //11
        ConsoleColor.Red => ConsoleOutputColor.Red, //12
        ConsoleColor.Magenta => ConsoleOutputColor.Magenta, //13
        ConsoleColor.Yellow => ConsoleOutputColor.Yellow, //14
        ConsoleColor.White => ConsoleOutputColor.White, //15
        _ => ConsoleOutputColor.NoChange //16
    };
}
