/*
 * Resolves a service by type; MapsServices forwards GetService calls here.
 */
namespace Maps.Common.Services.ServiceContainer
{
    public interface IServiceFactory
    {
        T GetService<T>();
    }
}
