/*
 * Wraps environment variable access and the user name. Overloads that take
 * EnvironmentVariableTarget choose the process, user or machine scope, and AddToPath appends a
 * folder to the path for a chosen scope.
 */
namespace Microsoft.Office.Lasso.Interfaces
{
    using System;

    public interface IEnv
    {
        string UserName { get; set; }
        string Get(string name);
        string Get(string name, EnvironmentVariableTarget environmentVariableTarget);
        void Set(string name, string value);
        void Set(string name, string value, EnvironmentVariableTarget environmentVariableTarget);
        bool IsNullOrEmpty(string name);
        bool IsSet(string name);
        bool AddToPath(string folderToAppend, EnvironmentVariableTarget environmentVariableTarget);
    }
}
