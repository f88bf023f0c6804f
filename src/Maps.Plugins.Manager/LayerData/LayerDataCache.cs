/*
 * Keeps one parameter object of type T for each layer of a plugin, loads and stores it through the
 * configuration provider, and tracks which objects still need storing. Subclasses supply the
 * lookup in GetParameters(layer, createIfNotExist), which fills cache and then calls
 * HandleCreatedParameters. From then on, each PropertyChanged of that object queues it in
 * saveQueue once and raises ParametersChanged. Application events drive persistence: a project
 * change or closing stores the queue and then empties the cache, while an upcoming project save
 * only stores it. Removing a layer drops its object from both dictionaries and deletes its stored
 * data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Common.Services;
using Maps.Common.Services;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Manager
{
    public interface ILayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        /// <summary>
        ///     Get a reference to the acquisition parameters object for a given ILayer instance. If the parameters don't exist, it 
        ///     will create them.
        /// </summary>
        /// <param name="layer">The requsted ILayer instance</param>
        /// <returns>An instance of <see cref="T"/></returns>
        T GetOrCreateParameters(ILayer layer);
        T GetParameters(ILayer layer);
        void RemoveParameters(ILayer layer);
        event EventHandler<LayerDataArgs<T>> LayerDataCreated;
        event EventHandler<LayerDataArgs<T>> LayerDataRemoved;
        event EventHandler<PropertyChangedEventArgs> ParametersChanged;
    }

    public abstract class LayerDataCache<T> : ILayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        /// <summary>
        /// Identifies this plugin in every load, store and delete call made to configProvider.
        /// </summary>
        protected readonly Guid pluginGuid;
        protected readonly IConfigurationProvider configProvider;

        protected abstract T GetParameters(ILayer layer, bool createIfNotExist);

        /// <summary>
        /// Objects loaded or created for each layer, guarded by locking on the dictionary itself.
        /// </summary>
        protected Dictionary<ILayer, T> cache = new Dictionary<ILayer, T>();
        /// <summary>
        /// Objects created or changed since the last store and waiting for SaveAll; guarded by its
        /// own lock, separate from cache.
        /// </summary>
        protected Dictionary<ILayer, T> saveQueue = new Dictionary<ILayer, T>();

        /// <summary>
        /// Resolves services from the given factory and subscribes to layer removal and application
        /// lifecycle events; the second constructor does the same through the static MapsServices.
        /// </summary>
        protected LayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory)
        {
            this.pluginGuid = pluginGuid;
            configProvider = serviceFactory.GetService<IConfigurationProvider>();

            serviceFactory.GetService<ILayersManagerService>().LayerRemoved += LayerDataCache_LayerRemoved;

            serviceFactory.GetService<IApplicationService>().CurrentProjectChanging += SaveAllEvent;
            serviceFactory.GetService<IApplicationService>().Closing += SaveAllEvent;
            serviceFactory.GetService<IApplicationService>().CurrentProjectWillBeSaved += SaveAllNoCleanEvent;
        }

        protected LayerDataCache(Guid pluginGuid)
        {
            this.pluginGuid = pluginGuid;
            configProvider = MapsServices.GetService<IConfigurationProvider>();

            MapsServices.GetService<ILayersManagerService>().LayerRemoved += LayerDataCache_LayerRemoved;

            MapsServices.GetService<IApplicationService>().CurrentProjectChanging += SaveAllEvent;
            MapsServices.GetService<IApplicationService>().Closing += SaveAllEvent;
            MapsServices.GetService<IApplicationService>().CurrentProjectWillBeSaved += SaveAllNoCleanEvent;
        }

        private void LayerDataCache_LayerRemoved(object sender, LayerEventArgs e)
        {
            RemoveParameters(e.Layer);
        }

        public event EventHandler<LayerDataArgs<T>> LayerDataCreated;
        public event EventHandler<LayerDataArgs<T>> LayerDataRemoved;

        public event EventHandler<PropertyChangedEventArgs> ParametersChanged;

        /// <summary>
        /// Null is ignored. HandleRemovedParameters must run before cache.Remove because it reads
        /// the entry to detach and report it. A pending save for the layer is dropped so it is not
        /// written back, and the stored copy is deleted for any ILayerPluginInfo layer, whether or
        /// not it was cached.
        /// </summary>
        public void RemoveParameters(ILayer layer)
        {
            if (layer != null)
            {
                lock (cache)
                {
                    if (cache.Keys.Contains(layer))
                    {
                        HandleRemovedParameters(layer);
                        cache.Remove(layer);
                    }
                }
                lock (saveQueue)
                {
                    saveQueue.Remove(layer);
                }

                if (layer is ILayerPluginInfo)
                {
                    configProvider.DeleteLayerData(pluginGuid, (ILayerPluginInfo) layer);
                }
            }
        }

        private void SaveAllNoCleanEvent(object sender, EventArgs eventArgs)
        {
            SaveAll();
        }

        /// <summary>
        /// Used for project change and closing: queued objects are stored first, then every cached
        /// object is detached and reported removed, so later requests reload from configuration.
        /// </summary>
        private void SaveAllEvent(object sender, EventArgs eventArgs)
        {
            SaveAll();
            ClearCache();
        }

        private void ClearCache()
        {
            lock (cache)
            {
                foreach (var oldData in cache.Keys)
                {
                    HandleRemovedParameters(oldData);
                }

                cache.Clear();
            }
        }

        public T GetOrCreateParameters(ILayer layer)
        {
            return GetParameters(layer, true);
        }

        public T GetParameters(ILayer layer)
        {
            return GetParameters(layer, false);
        }

        /// <summary>
        /// Copies and empties the queue under its lock, then stores outside the lock so property
        /// changes can keep queuing during the writes. Only ILayerPluginInfo layers are stored;
        /// other queued entries are dropped. If any store throws, the exception is swallowed and
        /// the whole snapshot goes back into the queue, except keys queued again meanwhile.
        /// Example: the queue holds A and B, A is stored and B throws, so both A and B are queued
        /// again for the next save.
        /// </summary>
        private void SaveAll()
        {
            Dictionary<ILayer, T> tmpSaveQueue = new Dictionary<ILayer, T>();

            lock (saveQueue)
            {
                foreach (var data in saveQueue)
                {
                    tmpSaveQueue.Add(data.Key, data.Value);
                }

                saveQueue.Clear();
            }

            try
            {
                foreach (var item in tmpSaveQueue)
                {
                    if (item.Key is ILayerPluginInfo)
                        configProvider.StoreLayerData(pluginGuid, (ILayerPluginInfo) item.Key, item.Value);
                }
            }
            catch
            {
                lock (saveQueue)
                {
                    foreach (var item in tmpSaveQueue)
                    {
                        if (!saveQueue.ContainsKey(item.Key))
                            saveQueue.Add(item.Key, item.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Handler attached to each cached object. The sender is matched to its layer by searching
        /// the cache values, and an object already waiting in saveQueue is not added twice.
        /// </summary>
        protected void acqParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ParametersChanged?.Invoke(this, e);

            lock (saveQueue)
            {
                if (!saveQueue.Values.Contains((T) sender))
                    saveQueue.Add(cache.FirstOrDefault(x => x.Value == sender).Key, (T) sender);
            }
        }

        /// <summary>
        /// Precondition: the layer is still in cache. Detaching the change handler stops a
        /// discarded object from queuing further saves.
        /// </summary>
        protected void HandleRemovedParameters(ILayer layer)
        {
            var toRemove = cache[layer];
            toRemove.PropertyChanged -= acqParams_PropertyChanged;

            OnLayerDataRemoved(layer, toRemove);
        }

        /// <summary>
        /// Precondition: the subclass has just added the entry to cache. It is called while the
        /// cache lock is held, so LayerDataCreated handlers run under that lock.
        /// </summary>
        protected void HandleCreatedParameters(ILayer layer)
        {
            var toAdd = cache[layer];
            toAdd.PropertyChanged += acqParams_PropertyChanged;

            OnLayerDataCreated(layer, toAdd);
        }

        protected void OnLayerDataCreated(ILayer layer, T data)
        {
            LayerDataCreated?.Invoke(this, new LayerDataArgs<T>(layer, data));
        }

        protected void OnLayerDataRemoved(ILayer layer, T data)
        {
            LayerDataRemoved?.Invoke(this, new LayerDataArgs<T>(layer, data));
        }
    }
}
