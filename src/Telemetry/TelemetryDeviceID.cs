/*
 * Keeps one persistent random device id per application name in a JSON file under the user's
 * profile folder. GetAsync reads the file and, when no id is stored, generates one and writes it.
 * The write holds a named mutex and re-reads the file, so when two processes race, the one that
 * gets the lock second returns the id the first already stored instead of overwriting it. Delete
 * removes the file, so the next GetAsync creates a new id.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using System.IO.Abstractions;

namespace Microsoft.Office.Lasso.Telemetry
{
    public static class TelemetryDeviceID
    {
        public static async Task<String> GetAsync(IFileSystem fileSystem, string appName)
        {
            if (String.IsNullOrWhiteSpace(appName))
            {
                throw new ArgumentException("The argument appName should not be null or white space.");
            }

            var metaObject = await ReadConfigObjectAsync(fileSystem, appName).ConfigureAwait(false);
            // An empty or missing id, including one from an absent or malformed file, triggers
            // generation. The object returned by the write may carry another process's id instead
            // of the new one.
            if (string.IsNullOrEmpty(metaObject.DeviceID))
            {
                metaObject.DeviceID = Guid.NewGuid().ToString();
                metaObject = WriteConfigObject(fileSystem, metaObject, appName);
            }

            return metaObject.DeviceID;
        }

        public static void Delete(IFileSystem fileSystem, string appName)
        {
            if (String.IsNullOrWhiteSpace(appName))
            {
                throw new ArgumentException("The argument appName should not be null or white space.");
            }

            var configFileLocation = GetIdentifierLocation(fileSystem, appName);

            fileSystem.File.Delete(configFileLocation);
        }

        private static string GetIdentifierLocation(IFileSystem filesystem, string appName)
        {
            // The path is the profile folder, then .lasso, then appName plus ".json"; for example,
            // appName "tool" gives .lasso/tool.json. The folder is created on every lookup, so
            // later opens and deletes do not fail on a missing directory.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            filesystem.Directory.CreateDirectory(Path.Combine(folder, ".lasso"));
            return Path.Combine(folder, ".lasso", appName + ".json");
        }

        private static async Task<MetaObject> ReadConfigObjectAsync(IFileSystem filesystem, string appName)
        {
            string configFilePath = GetIdentifierLocation(filesystem, appName);

            try
            {
                using Stream fs = filesystem.File.OpenRead(configFilePath);

                // A JSON null document deserializes to null and is replaced by an empty object, as
                // malformed JSON and a missing file are below; other IO errors propagate.
                return await JsonSerializer.DeserializeAsync<MetaObject>(fs).ConfigureAwait(false) ?? new MetaObject();
            }
            catch (Exception e) when (e is JsonException || e is FileNotFoundException)
            {
                return new MetaObject();
            }
        }

        private static MetaObject WriteConfigObject(IFileSystem filesystem, MetaObject configObject, string appName)
        {
            string configFilePath = GetIdentifierLocation(filesystem, appName);

            // The name is built from appName alone, so every process for the same app shares one
            // lock. The Global prefix makes the lock span all sessions on Windows.
            string mutexName = "Global\\" + appName;

            using var mutex = new System.Threading.Mutex(false, mutexName);
            try
            {
                // An abandoned mutex still gives ownership to this thread, so the exception is
                // swallowed and the write goes ahead under the lock.
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }

            try
            {
                // Before writing the config file, check whether file already holds an id
                // as part of request from other process.
                // A missing file reads as an object with no id.
                var existing = ReadConfigObjectAsync(filesystem, appName).Result;
                if (!string.IsNullOrEmpty(existing.DeviceID))
                {
                    // An id already on disk wins, and the caller's freshly generated id is
                    // discarded.
                    return existing;
                }
                else
                {
                    // Create truncates a corrupt file, so none of its bytes trail the new JSON.
                    using Stream fs = filesystem.File.Open(configFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    using Utf8JsonWriter writer = new Utf8JsonWriter(fs);
                    JsonSerializer.Serialize(writer, configObject);
                }
            }
            finally
            {
                // Released in finally, so a failed read or write still frees the lock for waiting
                // processes.
                mutex.ReleaseMutex();
            }

            return configObject;
        }

        internal class MetaObject
        {
            public string DeviceID { get; set; }
        }
    }
}
