/*
 * Holds telemetry property keys grouped by area. Each key is its group's ContractName plus "." and
 * a field name, for example "Lasso.App.Name", "Session.Id" and "Device.OSVersion".
 */
namespace Microsoft.Office.Lasso.Telemetry
{
    internal static class Constants
    {
        public static class App
        {
            /// <summary>
            /// Static fields initialize in textual order, so ContractName must stay first in each
            /// class; moved below, the others would read null and give keys like ".Name".
            /// </summary>
            public static string ContractName = "Lasso.App";
            public static string Name = ContractName + ".Name";
            public static string Version = ContractName + ".Version";
            public static string ProcessorArchitecture = ContractName + ".ProcessorArchitecture";
            public static string ProcessFileName = ContractName + ".ProcessFileName";
            public static string IsDebug = ContractName + ".IsDebug";
        }

        public static class Session
        {
            /// <summary>
            /// The other groups use plain contract names, so their keys have no "Lasso." prefix;
            /// only App keys start with "Lasso.App".
            /// </summary>
            public static string ContractName = "Session";
            public static string Id = ContractName + ".Id";
        }

        public static class CommonLanguageRuntime
        {
            public static string ContractName = "CommonLanguageRuntime";
            public static string Version = ContractName + ".Version";
        }

        public static class Lasso
        {
            public static string ContractName = "Lasso";
            public static string Version = ContractName + ".Version";
        }

        public static class Device
        {
            public static string ContractName = "Device";
            public static string Name = ContractName + ".Name";
            public static string OS = ContractName + ".OS";
            public static string OSDescription = ContractName + ".OSDescription";
            public static string OSVersion = ContractName + ".OSVersion";
            public static string Release = ContractName + ".Release";
        }

        public static class User
        {
            public static string ContractName = "User";
            public static string Alias = ContractName + ".Alias";
            public static string Domain = ContractName + ".Domain";
        }
    }
}
