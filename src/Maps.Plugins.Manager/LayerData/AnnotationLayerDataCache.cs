/*
 * Supplies a settings object of type T for each annotation layer, loading it from the
 * configuration provider the first time a layer is asked for and keeping it in the shared cache
 * afterwards. When nothing is stored and creation is requested, a fresh T is built and queued for
 * saving. LayerDataArgs pairs a layer with its data for event handlers.
 */
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Maps.Common.Services.ServiceContainer;
using System.ComponentModel;
using System;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Manager
{
    public class AnnotationLayerDataCache<T> : LayerDataCache<T> where T : class,  INotifyPropertyChanged, new()
    {
        #region Constructors

        public AnnotationLayerDataCache(Guid pluginGuid, IServiceFactory serviceFactory)
            : base(pluginGuid, serviceFactory)
        {
        }

        public AnnotationLayerDataCache(Guid pluginGuid)
            : base(pluginGuid)
        {
        }

        #endregion


        /// <summary>
        /// Returns null (the default of the class type T) for a layer that is not an
        /// IAnnotationLayer, or when nothing is stored and createIfNotExist is false. In those
        /// cases nothing is cached, so a later call with createIfNotExist true can still create the
        /// data.
        /// </summary>
        protected override T GetParameters(ILayer layer, bool createIfNotExist)
        {
            IAnnotationLayer aLayer;
            // The lock covers the lookup, the load and the insert. Without it, two threads asking
            // for the same layer could both miss the key, and the second cache.Add would throw on
            // the duplicate key.
            lock (cache)
            {
                aLayer = layer as IAnnotationLayer;

                if (aLayer == null)
                {
                    return default(T);
                }

                if (!cache.Keys.Contains(aLayer))
                {
                    var data = configProvider.GetLayerData<T>(pluginGuid, aLayer);
                    if (data == null)
                    {
                        if (!createIfNotExist)
                        {
                            return default(T);
                        }
                        data = new T();
                        lock (saveQueue)
                        {
                            // Keeps a layer in the save queue only once, even if it was queued
                            // earlier.
                            if (!saveQueue.Keys.Contains(aLayer))
                            {
                                saveQueue.Add(aLayer, data);
                            }
                        }
                    }
                    // Both loaded and newly created data are cached, so later calls return this
                    // same object without reading the provider again.
                    cache.Add(aLayer, data);
                    HandleCreatedParameters(aLayer);
                }

                return cache[aLayer];
            }
        }

    }

    public class LayerDataArgs<T> : EventArgs
    {
        public ILayer Layer { get; private set; }
        public T Data { get; private set; }

        public LayerDataArgs(ILayer layer, T data) 
        {
            Layer = layer;
            Data = data;
        }
    }
}
