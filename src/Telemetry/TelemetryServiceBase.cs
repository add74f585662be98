/*
 * Supplies the shared pipeline for telemetry services. The constructor collects context items
 * once: session, versions, device, user, OS and the chosen environment variables. Each SendEvent
 * or SendException call adds those items to the event data, masks the machine name, user name and
 * domain in every property when configured, prefixes the namespace to the event name, and passes
 * the result to the subclass's ProcessEvent. Context values are masked as they are stored, so
 * context and event properties follow the same hiding rules.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.Contracts;
using System.Reflection;


using Microsoft.Extensions.Logging;
using Microsoft.Office.Lasso.Interfaces;
using Microsoft.Office.Lasso.Telemetry;

using IFS = System.IO.Abstractions.IFileSystem;
using Microsoft.Office.Lasso.Utilities;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace Microsoft.Office.Lasso.Telemetry
{
    public abstract class TelemetryServiceBase : ITelemetryService
    {
        private const string WINDOWS = "windows";
        private const string OSX     = "osx";

        protected readonly IEnv _env;
        protected readonly ILogger _logger;
        protected readonly IFS _fileSystem;
        protected readonly TelemetryConfig _config;

        /// <summary>
        /// Either empty or the namespace plus an underscore, so EventName can simply put it in
        /// front of the name.
        /// </summary>
        private readonly string _eventNamespace;

        /// <summary>
        /// Set here only when HideMachineName is on. It then holds the stored device id that
        /// replaces the machine name.
        /// </summary>
        public string MachineGUID { get; protected set; }

        /// <summary>
        /// An ordered list instead of a dictionary, so items keep their insertion order and
        /// duplicate keys are all kept.
        /// </summary>
        internal IList<(string key, string value)> _contextItems = new List<(string key, string value) >();

        protected const string EnvVarNamePrefix = "env_";

        public TelemetryServiceBase(IEnv env, ILogger logger, IFS fileSystem, TelemetryConfig config)
        {
            _env = Require.NotNull(env, nameof(env));
            _logger = Require.NotNull(logger, nameof(logger));
            _fileSystem = Require.NotNull(fileSystem, nameof(fileSystem));

            _config = Require.NotNull(config, nameof(config));

            _eventNamespace = (string.IsNullOrWhiteSpace(_config.EventNamespace))
                                ? string.Empty
                                : _config.EventNamespace + '_';

            // The device id must be loaded before GetContext and SetContext run, because both
            // substitute MachineGUID for the machine name. GetAsync rejects a null or blank
            // AppName.
            if (_config.HideMachineName)
            {
                MachineGUID = TelemetryDeviceID.GetAsync(fileSystem, _config.AppName).Result;
            }

            // set the context items generated in GetContext()
            foreach ((var contextKey, var contextValue) in GetContext())
            {
                SetContext(contextKey, contextValue);
            }

            // set the context items from config.EnvironmentVariablesToCollect
            foreach (string k in config.EnvironmentVariablesToCollect)
            {
                // Each variable lands under a prefixed lower-case key, so PATH becomes env_path. A
                // null value is stored as an empty string by SetContext.
                SetContext(EnvVarNameTransform(k), _env.Get(k));
            }
        }

        /// <summary>
        /// Masks the value before storing it, machine name first and then user name and domain, and
        /// turns null into an empty string. Items added after construction are masked the same way.
        /// </summary>
        public void SetContext(string key, string value)
        {
            if (_config.HideMachineName)
            {
                value = HideMachineID(value);
            }
            if (_config.HideAlias)
            {
                value = HideAlias(value);
                value = HideDomain(value);
            }

            _contextItems.Add((key, value ?? string.Empty));
        }

        /// <summary>
        /// Add all context items to event data
        /// </summary>
        /// <param name="eventData">event data to have context properties added</param>
        public virtual void ApplyContext(EventData eventData)
        {
            // add the context props
            foreach ((var contextKey, var contextValue) in _contextItems)
            {
                // Context is added to the caller's EventData in place, and that same object then
                // goes through FilterEvent.
                eventData.Add(contextKey, contextValue);
            }
        }

        /// <summary>
        /// Filter all props of event data(PII detection)
        /// </summary>
        /// <param name="eventData">event data to have context properties filtered</param>
        public virtual void FilterEvent(EventData eventData)
        {
            // Visits every property, the context items just applied included, and applies the
            // masks in the same order as SetContext.
            foreach (string k in eventData.Properties.Keys)
            {
                if (_config.HideMachineName)
                {
                    eventData.Properties[k] = HideMachineID(eventData.Properties[k]);
                }
                if (_config.HideAlias)
                {
                    eventData.Properties[k] = HideAlias(eventData.Properties[k]);
                    eventData.Properties[k] = HideDomain(eventData.Properties[k]);
                }
            }
        }

        /// <summary>
        /// transforms a var name into the name we want to use for the event data.
        /// </summary>
        /// <param name="name">the event data prop name to transform</param>
        /// <returns>the transformed name</returns>
        public virtual string EnvVarNameTransform(string name)
        {
            // For example, USERNAME becomes env_username. Because of lower-casing, names that
            // differ only in case map to the same key.
            return EnvVarNamePrefix + name.ToLower();
        }

        public void SendEvent(string name, EventData eventData)
        {
            Require.NotNullAndNotEmpty(name, nameof(name));
            Require.NotNull(eventData, nameof(eventData));

            ProcessEventInner(name, eventData);
        }

        public void SendException(string name, Exception ex)
        {
            Require.NotNullAndNotEmpty(name, nameof(name));
            Require.NotNull(ex, nameof(ex));

            // Delegates with a fresh EventData, so the exception and the context items are the
            // only payload.
            SendException(name, ex, new EventData());
        }

        public void SendException(string name, Exception ex, EventData eventData)
        {
            Require.NotNullAndNotEmpty(name, nameof(name));
            Require.NotNull(ex, nameof(ex));
            Require.NotNull(eventData, nameof(eventData));

            // The exception is added before ProcessEventInner, so it travels through the context
            // and filtering steps with the rest of the data.
            eventData.Add(ex);
            ProcessEventInner(name, eventData);
        }

        /// <summary>
        /// Puts the namespace in front and turns hyphens and dots into underscores. For example,
        /// namespace "app" and name "cmd.run-fast" give "app_cmd_run_fast".
        /// </summary>
        protected string EventName(string name)
        {
            return (_eventNamespace + name)
                .Replace('-', '_')
                .Replace('.', '_');
        }

        protected abstract void ProcessEvent(string name, EventData eventData);

        /// <summary>
        /// Order matters. Context goes in before filtering so context values are checked too, and
        /// naming comes last so the subclass receives the final name.
        /// </summary>
        private void ProcessEventInner(string name, EventData eventData)
        {
            // Apply context
            ApplyContext(eventData);

            // possibly filter out the event data
            FilterEvent(eventData);            

            // send event
            ProcessEvent(EventName(name), eventData);
        }

        protected IEnumerable<(string key, string value)> GetContext()
        {
            // The device name is the upper-cased machine name, or MachineGUID when names are
            // hidden, which is why the constructor loads the id first.
            AssemblyName assemblyName = Assembly.GetEntryAssembly().GetName();
            
            // Create a list of context items - ordered by appearance
            // in event file
            IList<(string key, string value)> contextItems = new List<(string, string)>()
            {
                (Constants.Session.Id,          _config.SessionId),
                (Constants.App.Version,         assemblyName.Version.ToString()),
                (Constants.Lasso.Version,       Version.LassoVersion()),
                (Constants.Device.Name,         _config.HideMachineName? MachineGUID:Environment.MachineName.ToUpper())
            };

            // Some additional context items may be hidden or aliased
            if (!_config.HideAlias)
            {
                // Alias and domain are added only when hiding is off; with hiding on they are left
                // out entirely rather than masked.
                contextItems.Add((Constants.User.Alias, Environment.UserName.ToLower()));

                // UserDomainName can throw on some platforms.
                try
                {
                    contextItems.Add((Constants.User.Domain,        Environment.UserDomainName));
                }
                catch (PlatformNotSupportedException)
                {
                    // Fixed placeholder text keeps the domain key present when the domain cannot
                    // be read.
                    contextItems.Add((Constants.User.Domain,        "PlatformNotSupported"));
                }
                catch (InvalidOperationException)
                {
                    contextItems.Add((Constants.User.Domain,        "CannotBeRetrieved"));
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                contextItems.Add((Constants.Device.OS,              WINDOWS));

                string releaseId = GetWindowsReleaseId() ?? string.Empty;
                contextItems.Add((Constants.Device.Release,         releaseId));
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                contextItems.Add((Constants.Device.OS,              OSX));
                // On macOS and Linux the release is the runtime's OS version string, trimmed.
                contextItems.Add((Constants.Device.Release,         Environment.OSVersion.VersionString.Trim()));
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                contextItems.Add((Constants.Device.OS,              "linux"));
                contextItems.Add((Constants.Device.Release,         Environment.OSVersion.VersionString.Trim()));
            }
            else
            {
                // Other platforms still get both keys, so the OS and release entries appear in
                // every branch.
                contextItems.Add((Constants.Device.OS,              "unknown"));
                contextItems.Add((Constants.Device.Release,         string.Empty));
            }

            return contextItems;
        }

        /// <summary>
        /// Replace the device id
        /// </summary>
        /// <param name="original">The original context value</param>
        /// <returns>a Context value where the device name is replaced with the tracking id.</returns>
        protected string HideMachineID(string original)
        {
            // Plain case-sensitive substring replacement: with machine name BOX1, "built on BOX1"
            // becomes "built on " plus the GUID. A copy in different case, such as box1, is left
            // as is.
            if (string.IsNullOrEmpty(original))
            {
                return original;
            }
            return original.Replace(Environment.MachineName, MachineGUID);
        }

        protected string HideAlias(string original)
        {
            if (string.IsNullOrEmpty(original)){
                return original;
            }
            // Each case-sensitive occurrence of the user name becomes six asterisks; null and
            // empty values pass through unchanged.
            return original.Replace(Environment.UserName, "******");
        }

        protected string HideDomain(string original)
        {
            if (string.IsNullOrEmpty(original))
            {
                return original;
            }
            // Runs right after HideAlias in both SetContext and FilterEvent, with the same
            // asterisk replacement for the domain name.
            return original.Replace(Environment.UserDomainName, "******");
        }

        [SupportedOSPlatformGuard("windows")]
        private string GetWindowsReleaseId()
        {
            // Reads ReleaseId under the Windows NT CurrentVersion key; when that value is absent,
            // GetValue returns the empty default given here.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"ReleaseId", "")!.ToString();
        }
    }
}
