/*
 * Reports crashes by subscribing to the app domain's unhandled-exception event and turning each
 * unhandled object into a telemetry event named UnhandledExceptionFailure. Exceptions go through
 * SendException, and any other thrown object is described by its type and ToString text. Reports
 * are serialized by a static lock, and any error while reporting is swallowed.
 */
using System;

using Microsoft.Office.Lasso.Interfaces;

namespace Microsoft.Office.Lasso.Telemetry
{
    public static class UnhandledExceptionListener
    {
        private static object writerLock = new object();

        private const string UnhandledExceptionEventName = "UnhandledExceptionFailure";

        public static void CreateUnhandledExceptionListener(ITelemetryService telemetryService)
        {
            // Each call adds another subscription, so calling this twice sends every crash twice.
            AppDomain.CurrentDomain.UnhandledException += (sender, exceptionEvent) =>
            {
                UnhandledExceptionHandler(exceptionEvent, telemetryService);
            };
        }

        internal static void UnhandledExceptionHandler(UnhandledExceptionEventArgs exceptionEvent, ITelemetryService telemetryService)
        {
            try
            {
                lock (writerLock)
                {
                    CreateFailureEventForExceptionObject(exceptionEvent.ExceptionObject, telemetryService);
                }
            }
            catch (Exception)
            {
                // We should never let the unhandled exception handler 
                // throw an exception, it can lead to the crash event 
                // getting lost and a stack overflow.
            }
        }

        private static void CreateFailureEventForExceptionObject(object exceptionObject, ITelemetryService telemetryService)
        {
            if (exceptionObject is Exception exception)
            {
                telemetryService.SendException(UnhandledExceptionEventName, exception);
                return;
            }

            var eventData = new EventData();
            // The key for the text below comes from nameof and is the literal "ToString".
            eventData.Add("Type", exceptionObject.GetType());
            eventData.Add(nameof(exceptionObject.ToString), exceptionObject.ToString());
            telemetryService.SendEvent(UnhandledExceptionEventName, eventData);
        }
    }
}
