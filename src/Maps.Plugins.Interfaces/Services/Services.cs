/*
 * Declares host services: finding layers by GUID with a removal event, a project-change event, and
 * plugin data stored per plugin GUID, either per layer or per data GUID.
 */
using System;
using System.Runtime.Serialization;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILayersManagerService
    {
        event EventHandler<LayerEventArgs> LayerRemoved;

        ILayer FindLayer(Guid layerGuid);
    }

    public interface IProjectManagerService
    {
        event EventHandler CurrentProjectChanged;
    }

    /// <summary>
    /// Stores the plugins' data of the current project: per layer, and per data GUID.
    /// </summary>
    public interface IConfigurationProvider
    {
        /// <summary>
        /// The optional resolver is passed to data contract deserialization to map types. The
        /// example reads its DemoLayerData back through this call after saving.
        /// </summary>
        T GetLayerData<T>(Guid pluginGuid, ILayerPluginInfo layer, DataContractResolver resolver = null) where T : class;
        void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layer, object data);
        void DeleteLayerData(Guid pluginGuid, ILayerPluginInfo layer);
        T GetProjectData<T>(Guid pluginGuid, Guid id);
        void StoreProjectData(Guid pluginGuid, Guid id, object data);
        void DeleteProjectData(Guid pluginGuid, Guid id);
    }
}
