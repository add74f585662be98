/*
 * Adds helpers to McMaster's CommandLineApplication. One pushes an option comparison down the
 * whole command tree, and the other climbs to the topmost command.
 */
namespace Microsoft.Office.Lasso.Extensions
{
    using System;
    using McMaster.Extensions.CommandLineUtils;

    public static class CommandLineApplicationExtensions
    {
        /// <summary>
        /// Recursive and depth first, so nested subcommands at any depth get the same comparison as
        /// this command.
        /// </summary>
        public static void SetOptionsComparison(this CommandLineApplication app, StringComparison comparisonOption)
        {
            app.OptionsComparison = comparisonOption;
            
            //Apply the same comparison to every subcommand
            app.Commands.ForEach(cmd => cmd.SetOptionsComparison(comparisonOption));
        }

        public static CommandLineApplication GetRoot(this CommandLineApplication app)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            CommandLineApplication current = app;

            // Follows Parent links until one is null, so a root command returns itself and a
            // grandchild returns its grandparent's root.
            while (current.Parent != null)
            {
                current = current.Parent;
            }
            
            return current;
        }
    }
}
