/*
 * Declares logging contracts: info, warning and error messages tagged with an Originator, whose
 * only member is Plugins, and performance logs returned per tag with optional string parameters.
 */
using System;
using Rendario.Applications.Common.Services.PerformanceLoggingService;

namespace Maps.Common.Services.LoggingService
{
    public enum Originator
    {
        Plugins
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);
        void LogWarning(string message, Originator originator);
        void LogError(string message, Originator originator, Exception exception);
    }

    public interface IPerformanceLoggingService
    {
        IPerformanceLog Log(string tag, Originator originator, params string[] param);
    }
}
