// Stand-in for the maker's framework (Rendario.Applications.Common.Services): the application's events and job states.
using System;

namespace Rendario.Applications.Common.Services
{
    public interface IApplicationService
    {
        event EventHandler CurrentProjectChanging;
        event EventHandler Closing;
        event EventHandler CurrentProjectWillBeSaved;
    }

    public enum JobState
    {
        Idle,
        Running,
        Notification,
        Completed
    }
}

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    public interface IPerformanceLog : IDisposable
    {
    }
}
