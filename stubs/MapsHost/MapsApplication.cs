// Stand-in for the MAPS application: creates the services MAPS hands to its plugins, registers them in its
// service container and sets that container on MapsServices.
using System;
using System.Collections.Generic;
using Maps.Common.Services;
using Maps.Common.Services.LoggingService;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Common.Services;

namespace MapsHost
{
    public class MapsApplication : IServiceFactory
    {
        private readonly Dictionary<Type, object> services;

        public MapsApplication()
        {
            var logging = new ConsoleLogging();
            services = new Dictionary<Type, object>
            {
                { typeof(ILayersManagerService), LayersManager },
                { typeof(IProjectManagerService), ProjectManager },
                { typeof(IApplicationService), Application },
                { typeof(IConfigurationProvider), Configuration },
                { typeof(IDialogService), Dialogs },
                { typeof(ILoggingService), logging },
                { typeof(IPerformanceLoggingService), logging }
            };
            MapsServices.ServiceFactory = this;
        }

        public LayersManagerService LayersManager { get; } = new LayersManagerService();

        public ProjectManagerService ProjectManager { get; } = new ProjectManagerService();

        public ApplicationService Application { get; } = new ApplicationService();

        public ConfigurationProvider Configuration { get; } = new ConfigurationProvider();

        public DialogService Dialogs { get; } = new DialogService();

        public T GetService<T>()
        {
            return (T)services[typeof(T)];
        }
    }
}
