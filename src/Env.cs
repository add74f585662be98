/*
 * Wraps access to the process environment behind IEnv: it reads and writes environment variables,
 * using process scope unless a target is given, and appends folders to PATH without adding
 * duplicates. Every read and write goes through Get or Set, which reject a null or blank name.
 */
using Microsoft.Office.Lasso.Interfaces;
using Microsoft.Office.Lasso.Utilities;
namespace Microsoft.Office.Lasso;

using System.Linq;
using System.IO;

public class Env : IEnv
{
    public string UserName { get; set; }

    public Env()
    {
        UserName = Environment.UserName;
    }
    
    public string? Get(string name) => Get(name, EnvironmentVariableTarget.Process);

    public string? Get(string name, EnvironmentVariableTarget environmentVariableTarget)
    {
        Require.StringNotNullAndNotWhiteSpace(name);

        return Environment.GetEnvironmentVariable(name, environmentVariableTarget);
    }

    public void Set(string name, string? value) => Set(name, value, EnvironmentVariableTarget.Process);

    public void Set(string name, string? value, EnvironmentVariableTarget environmentVariableTarget)
    {
        Require.StringNotNullAndNotWhiteSpace(name);

        Environment.SetEnvironmentVariable(name, value, environmentVariableTarget);
    }

    /// <summary>
    /// IsSet is true even when the value is an empty string, while IsNullOrEmpty treats an empty
    /// value and a missing one the same way.
    /// </summary>
    public bool IsNullOrEmpty(string name) => string.IsNullOrEmpty(Get(name));

    public bool IsSet(string name) => Get(name) is not null;

    public bool AddToPath(string folderToAppend, EnvironmentVariableTarget environmentVariableTarget)
    {
        var existingPath = Get("PATH", environmentVariableTarget);
        var path = existingPath is null ? [] : existingPath.Trim().Split(Path.PathSeparator).ToList();
        // The match ignores case. With PATH "C:\a;C:\b" on Windows, adding "c:\A" finds a match,
        // so nothing is written and the method returns false.
        if (!path.Contains(folderToAppend, StringComparer.OrdinalIgnoreCase))
        {
            path.Add(folderToAppend);
            var newPath = string.Join(Path.PathSeparator.ToString(), path);
            Set("PATH", newPath, environmentVariableTarget);
            return true;
        }
        return false;
    }
}
