/*
 * Resolves per-layer parameters for tile layers, reading stored data with an optional
 * DataContractResolver that stays null when the two-argument constructor is used.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Common.Services;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Manager
{
    public class TileLayerDataCache<T> : LayerDataCache<T>, ITileLayerDataCache<T> where T : class, System.ComponentModel.INotifyPropertyChanged, new()
    {
        private readonly DataContractResolver contractResolver;

        public TileLayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory) : base(pluginGuid, serviceFactory)
        {
        }
        public TileLayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory, DataContractResolver contractResolver) : this(pluginGuid, serviceFactory)
        {
            this.contractResolver = contractResolver;
        }
        /// <summary>
        /// Returns null for layers that are not ITileLayer. On a cache miss the stored data is
        /// loaded. If none exists and createIfNotExist is false, null is returned and nothing is
        /// cached, so the next call reads configuration again. A new default T is queued, so it is
        /// stored on the next SaveAll even if none of its properties change.
        /// </summary>
        protected override T GetParameters(ILayer layer, bool createIfNotExist)
        {
            lock (cache)
            {
                ITileLayer tileLayer = layer as ITileLayer;
                if (tileLayer == null)
                    return null;
                if (!cache.Keys.Contains(tileLayer))
                {
                    var data = configProvider.GetLayerData<T>(pluginGuid, tileLayer, contractResolver);
                    if (data == null)
                    {
                        if (createIfNotExist)
                        {
                            data = new T();
                            lock (saveQueue)
                            {
                                if (!saveQueue.Keys.Contains(tileLayer))
                                    saveQueue.Add(tileLayer, data);
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    // The entry is cached before HandleCreatedParameters runs, because that method
                    // reads it back from cache.
                    cache.Add(tileLayer, data);
                    HandleCreatedParameters(tileLayer);
                }
                return cache[tileLayer];
            }
        }
    }
}
