/*
 * Resolves per-layer parameters for visible layers; the lookup matches the tile cache except that
 * stored data is read without a contract resolver.
 */
using System;
using System.Linq;
using Rendario.Applications.Common.Services;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Manager
{
    public class VisibleLayerDataCache<T> : LayerDataCache<T> where T : class, System.ComponentModel.INotifyPropertyChanged, new()
    {
        public VisibleLayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory) : base(pluginGuid, serviceFactory)
        {
        }
        /// <summary>
        /// A layer that is not IVisibleLayer gives null. A miss with createIfNotExist false returns
        /// null without caching. With createIfNotExist true, a new T is cached and also queued, so
        /// its defaults are stored on the next save.
        /// </summary>
        protected override T GetParameters(ILayer layer, bool createIfNotExist)
        {
            lock (cache)
            {
                IVisibleLayer visibleLayer = layer as IVisibleLayer;

                if (visibleLayer == null)
                    return null;

                if (!cache.Keys.Contains(visibleLayer))
                {
                    var data = configProvider.GetLayerData<T>(pluginGuid, visibleLayer);
                    if (data == null)
                    {
                        if (createIfNotExist)
                        {
                            data = new T();
                            lock (saveQueue)
                            {
                                if (!saveQueue.Keys.Contains(visibleLayer))
                                    saveQueue.Add(visibleLayer, data);
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    cache.Add(visibleLayer, data);
                    HandleCreatedParameters(visibleLayer);
                }
                return cache[visibleLayer];
            }
        }
    }
}
