/*
 * Base for plugin job creators: a tile layer is served when its plugin id equals PluginGuid, which
 * subclasses set, and subclasses build the acquisition job itself.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Manager
{
    public abstract class BaseTileLayerJobCreator : ITileLayerJobCreator
    {
        protected readonly IJobDirector jobDirector;
        protected readonly ILayersManagerService layersManagerService;
        public Guid PluginGuid { get; protected set; }

        protected BaseTileLayerJobCreator(IJobDirector jobDirector, ILayersManagerService layersManagerService)
        {
            this.jobDirector = jobDirector;
            this.layersManagerService = layersManagerService;
        }

        public virtual bool CanServe(ITileLayer tileLayer)
        {
            return tileLayer.PluginGuid == PluginGuid;
        }

        public abstract IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer);

        /// <summary>
        /// Returns false once all tiles are acquired, so a fully acquired layer gets no new job.
        /// </summary>
        public virtual bool ShouldCreateJobForTileLayer(ITileLayer tileLayer)
        {
            return !tileLayer.AllTilesAreAcquired;
        }
    }
}
