/*
 * Declares the plugin descriptor, which exposes the plugin's GUID, and three interfaces without
 * members.
 */
using System;

namespace Maps.Plugins.Interfaces
{
    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }

    public interface ITileLayerCollectionSynchronizer
    {
    }

    public interface ITileLayerJobCreator
    {
    }

    public interface ITileLayerDataCache<T>
    {
    }
}
