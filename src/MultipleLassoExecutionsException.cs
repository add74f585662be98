/*
 * Raised by LassoMcMaster.Execute when an instance is executed a second time, with a fixed message
 * asking for a new instance per run.
 */
using System;

namespace Microsoft.Office.Lasso;

public class MultipleLassoExecutionsException : Exception
{
    private const string ErrorMessage = @"When using Lasso, for now, a single instance can only be executed 1 time as it has a bunch of state that is manipulated by executing.
If you need to execute a CLI multiple times you should create individual instances. If you have questions on structuring your app take a look at examples of what you can do with McMaster.Extensions.CommandLineUtils here https://github.com/natemcmaster/CommandLineUtils/tree/main/docs/samples";

    /// <summary>
    /// Always uses the fixed message; the constructor takes no arguments.
    /// </summary>
    public MultipleLassoExecutionsException() : base(ErrorMessage)
    { }
}
