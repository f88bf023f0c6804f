/*
 * Starts performance log entries under the Plugins originator.
 */
using Maps.Common.Services;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Maps.Common.Services.LoggingService;

namespace Maps.Plugins.Manager.Properties
{
    internal static class Performance
    {
        private const Originator LogOriginator = Originator.Plugins;
       
        /// <summary>
        /// Looked up from MapsServices on each access.
        /// </summary>
        private static IPerformanceLoggingService PerformanceLoggingService
        {
            get
            {
                return MapsServices.GetService<IPerformanceLoggingService>();
            }
        }

        /// <summary>
        /// Passes the tag and any extra strings to the service and returns the IPerformanceLog it
        /// gives back.
        /// </summary>
        public static IPerformanceLog Log(string tag, params string[] param)
        {
            return PerformanceLoggingService.Log(tag, LogOriginator, param);
        }
    }
}
