/*
 * Gathers what a telemetry service reads: event namespace, ingestion token, output backend, field
 * mapping, the environment variables to collect, and whether to mask the user alias and machine
 * name. Each instance also draws a fresh random session id at construction. Telemetry counts as
 * enabled only when the token has non-whitespace text. The parameterless constructor passes a null
 * token with StandardOut, so it yields a disabled config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using System.IO.Abstractions;
using Microsoft.Office.Lasso.Interfaces;

namespace Microsoft.Office.Lasso.Telemetry
{
    public class TelemetryConfig
    {
        public bool Async { get; set; } = true;
        public string EventNamespace { get; set; }
        public string IngestionToken { get; set; }
        public TelemetryOutput Backend { get; set; }
        public IEventDataToUTelDataFieldCollection AriaMapping { get; set; }
        public bool HideAlias { get; set; }
        public bool HideMachineName { get; set; }

        internal bool Enabled {
            get 
            { 
                return !string.IsNullOrWhiteSpace(this.IngestionToken);
            }
        }

        public IEnumerable<string> EnvironmentVariablesToCollect { get; }

        /// <summary>
        /// Set once per instance from a new GUID, so two configs built in one process report
        /// different sessions.
        /// </summary>
        internal string SessionId { get; }
        internal string AppName { get; set; }

        public TelemetryConfig(string eventNamespace, string ingestionToken, TelemetryOutput backend, IEnumerable<string> envVarsToCollect = null, bool useAsync = true, bool hideAlias = false, bool hideMachineName = false)
        {
            this.EventNamespace = eventNamespace;
            this.IngestionToken = ingestionToken;
            this.Backend = backend;
            AriaMapping = new DefaultEventDataToUTelDataFieldCollection();
            // A null list becomes an empty array, so callers can enumerate it without a null
            // check.
            this.EnvironmentVariablesToCollect = envVarsToCollect ?? Array.Empty<string>();
            SessionId = Guid.NewGuid().ToString();
            Async = useAsync;
            HideAlias = hideAlias;
            HideMachineName = hideMachineName;
        }

        /// <summary>
        /// The main constructor runs first and installs the default mapping, which this one then
        /// replaces. A null mapping throws instead of keeping the default.
        /// </summary>
        public TelemetryConfig(string eventNamespace, string ingestionToken, TelemetryOutput backend, IEventDataToUTelDataFieldCollection ariaMapping, IEnumerable<string> envVarsToCollect = null, bool useAsync = true, bool hideAlias = false, bool hideMachineName = false) : this(eventNamespace, ingestionToken, backend, envVarsToCollect, useAsync, hideAlias, hideMachineName)
        {
            AriaMapping = ariaMapping ?? throw new ArgumentNullException(nameof(ariaMapping));
        }
        // c'tor with no params for default values
        public TelemetryConfig() : this(null, null, TelemetryOutput.StandardOut) { }
    }
}
