/*
 * Gets plugin data for layer groups only: a lookup checks the in-memory cache, then the config
 * provider's stored data for this plugin, and can create a fresh T that is also queued for saving.
 * The cache, saveQueue, configProvider, pluginGuid and HandleCreatedParameters it uses are
 * inherited from LayerDataCache<T>.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Maps.Common.Services;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Manager
{
    public class GroupLayerDataCache<T> : LayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        public GroupLayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory) : base(pluginGuid, serviceFactory)
        {
        }

        public GroupLayerDataCache(Guid pluginGuid) : base(pluginGuid)
        {
        }

        /// <summary>
        /// Returns null for a non-group layer, or when nothing is cached or stored and
        /// createIfNotExist is false. Found or created data is cached and HandleCreatedParameters
        /// runs once per group, on first caching; new data enters saveQueue only if the group has
        /// no entry there.
        /// </summary>
        protected override T GetParameters(ILayer layer, bool createIfNotExist)
        {
            lock (cache)
            {
                var desiredLayer = layer as ILayerGroup;
                if (desiredLayer == null)
                {
                    return null;
                }
                // Do we have the data in our cache already?
                if (!cache.Keys.Contains(desiredLayer))
                {
                    // Can we find the data in the project manager?
                    var data = configProvider.GetLayerData<T>(pluginGuid, desiredLayer);
                    if (data == null)
                    {
                        // Should we create it?
                        if (createIfNotExist)
                        {
                            data = new T();
                            lock (saveQueue)
                            {
                                if (!saveQueue.Keys.Contains(desiredLayer))
                                {
                                    saveQueue.Add(desiredLayer, data);
                                }
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    cache.Add(desiredLayer, data);
                    HandleCreatedParameters(desiredLayer);
                }
                return cache[desiredLayer];
            }
        }
    }
}
