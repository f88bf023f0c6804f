/*
 * Forwards info, warning and error messages to the logging service, tagging each one with the
 * Plugins originator.
 */
using System;
using Maps.Common.Services;
using Maps.Common.Services.LoggingService;

namespace Maps.Plugins.Manager.Properties
{
    internal static class Log
    {
        private const Originator LogOriginator = Originator.Plugins;

        /// <summary>
        /// Resolved on every call rather than held, so each message goes to whatever service
        /// MapsServices returns at that moment.
        /// </summary>
        private static ILoggingService loggingService
        {
            get { return MapsServices.GetService<ILoggingService>(); }
        }

        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, LogOriginator);
        }

        public static void Warning(string logMessage)
        {
            loggingService.LogWarning(logMessage, LogOriginator);
        }

        /// <summary>
        /// The exception defaults to null for errors that have none.
        /// </summary>
        public static void Error(String logMessage, Exception exception = null)
        {
            loggingService.LogError(logMessage, LogOriginator, exception);
        }
    }
}
