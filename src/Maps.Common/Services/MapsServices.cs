using Maps.Common.Services.ServiceContainer;

namespace Maps.Common.Services
{
    /// <summary>
    /// Hands out the services of the MAPS application through the service factory the application sets.
    /// </summary>
    public static class MapsServices
    {
        public static IServiceFactory ServiceFactory { get; set; }

        public static T GetService<T>()
        {
            return ServiceFactory.GetService<T>();
        }
    }
}
