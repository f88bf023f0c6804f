/*
 * Keeps groups of tile layers in step: when a property of one layer in a sync collection changes,
 * the change is queued and later applied to the other layers of that collection. PropertyChanged
 * handlers attached in SetupTileLayer feed QueueChange, which drops filtered changes, restarts a
 * one-shot 100 ms timer and records either a position request per collection or a list of property
 * names per changed layer. When the timer fires, ExecuteUpdateQueues takes the same lock, shows a
 * waiting dialog and copies the queued properties through the per-type action. It then re-copies
 * all physical dimensions if one of them changed, calls the PositionChanged hook for position
 * requests and clears both queues. Subclasses supply the hooks and may register further update
 * actions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Manager.Properties;

namespace Maps.Plugins.Manager
{
    public abstract class BaseTileLayerCollectionSynchronizer : ITileLayerCollectionSynchronizer, IDisposable
    {
        private readonly object updateLock = new object();
        /// <summary>
        /// Debounce window: with AutoReset off, each Start fires Elapsed once, and every queued
        /// change stops and restarts it, so a burst of changes less than 100 ms apart is handled in
        /// a single run.
        /// </summary>
        private readonly Timer updateTimer = new Timer(TimeSpan.FromMilliseconds(100).TotalMilliseconds);

        /// <summary>
        /// True only while ExecuteUpdateQueues is copying; QueueChange drops every change seen
        /// meanwhile, so the copies made by the sync do not queue new work for the other layers.
        /// </summary>
        private bool updatingInProgress;
        /// <summary>
        /// One flag shared by all set-up layers and collections; while any layer is being dragged,
        /// position changes are not queued.
        /// </summary>
        private bool layerBeingDragged;
        /// <summary>
        /// Maps a property collection type to an action taking (property name, source, target);
        /// QueueChange ignores changes whose type has no entry here.
        /// </summary>
        protected readonly Dictionary<Type, Action<string, ITileLayer, ITileLayer>> UpdateActionForTypeDictionary = new Dictionary<Type, Action<string, ITileLayer, ITileLayer>>();
        /// <summary>
        /// The key classes do not override equality, so QueueChange finds an existing key by
        /// comparing its fields, not by dictionary lookup; each value holds distinct property
        /// names.
        /// </summary>
        private readonly Dictionary<PropertyUpdateRequestKey, List<string>> propertyUpdateQueue = new Dictionary<PropertyUpdateRequestKey, List<string>>();
        /// <summary>
        /// Holds at most one request per collection per run, the first layer in that collection
        /// whose position changed.
        /// </summary>
        private readonly List<UpdateRequestKey> positionUpdateList = new List<UpdateRequestKey>();
        protected readonly List<string> PropertyBlackOutList = new List<string> {
            nameof(ILayer.IsSelected), nameof(ILayer.IsExpanded), nameof(ILayer.DisplayName),
            nameof(ILayer.ProjectFileSystemPath), nameof(ILayer.HasAcquiredTiles), nameof(ILayer.AllTilesAreAcquired), nameof(ITileLayer.AcquisitionProgress),
            nameof(ILayer.Permissions)
           };
        /// <summary>
        /// Changes to these go to positionUpdateList instead of the property queue and are skipped
        /// while a drag is in progress.
        /// </summary>
        protected readonly List<string> PositionWhiteList = new List<string> {
            nameof(ILayer.Origin),
            nameof(ITileLayer.StagePosition),
            nameof(ITileLayer.LayerRotation),
            nameof(ITileLayer.ScanRotation)
        };
        /// <summary>
        /// A change to any of these calls PhysicalDimensionChanged on each target, and afterwards
        /// every name here is copied again to all targets.
        /// </summary>
        protected readonly List<string> PhysicalDimensionWhiteList = new List<string> {
            nameof(ITileLayer.Width), nameof(ITileLayer.Height),
            nameof(ITileLayer.TileHfw), nameof(ITileLayer.TotalHfw),
            nameof(ITileLayer.TileVfw), nameof(ITileLayer.TotalVfw),
            nameof(ITileLayer.TilePixelHeight), nameof(ITileLayer.TilePixelWidth),
            nameof(ITileLayer.Rows), nameof(ITileLayer.Columns)
        };
        /// <summary>
        /// Collection id to member layers; the list passed to CreateNewSyncCollection is stored as
        /// is, and all entries are cleared when the current project changes.
        /// </summary>
        protected readonly Dictionary<Guid, List<ITileLayer>> LayerSyncCollections = new Dictionary<Guid, List<ITileLayer>>();

        public abstract Guid pluginGuid { get; }
        /// <summary>
        /// Services are looked up from MapsServices on every access.
        /// </summary>
        private ILayersManagerService layersManagerService => MapsServices.GetService<ILayersManagerService>();
        private IDialogService dialogService => MapsServices.GetService<IDialogService>();
        private IProjectManagerService projectManagerService => MapsServices.GetService<IProjectManagerService>();

        private bool disposed;

        /// <summary>
        /// Wires the timer, clears collections on project change, drops removed layers from every
        /// collection and registers the tile layer copy action.
        /// </summary>
        protected BaseTileLayerCollectionSynchronizer()
        {
            updateTimer.AutoReset = false;
            updateTimer.Elapsed += UpdateTimerFinished;
            projectManagerService.CurrentProjectChanged += (sender, args) => LayerSyncCollections.Clear();
            layersManagerService.LayerRemoved += ((sender, args) => RemoveLayerFromCollections(args.Layer));
            UpdateActionForTypeDictionary.Add(typeof(ITileLayer), UpdateTileLayer);
        }

        /// <summary>
        /// Copies the one named property from source to target, e.g. "Rows" sets target.Rows to
        /// source.Rows; a name with no case is ignored.
        /// </summary>
        private void UpdateTileLayer(string propertyChanged, ITileLayer source, ITileLayer target)
        {
            switch (propertyChanged)
            {
                case nameof(ITileLayer.Columns):
                    target.Columns = source.Columns;
                    break;
                case nameof(ITileLayer.Rows):
                    target.Rows = source.Rows;
                    break;
                case nameof(ITileLayer.Planes):
                    target.Planes = source.Planes;
                    break;
                case nameof(ITileLayer.PlaneSpacing):
                    target.PlaneSpacing = source.PlaneSpacing;
                    break;
                case nameof(ITileLayer.FirstPlaneDistance):
                    target.FirstPlaneDistance = source.FirstPlaneDistance;
                    break;
                case nameof(ITileLayer.ReferencePlaneIndex):
                    target.ReferencePlaneIndex = source.ReferencePlaneIndex;
                    break;
                case nameof(ITileLayer.DisplayPlaneIndex):
                    target.DisplayPlaneIndex = source.DisplayPlaneIndex;
                    break;
                case nameof(ITileLayer.FirstPlaneIndex):
                    target.FirstPlaneIndex = source.FirstPlaneIndex;
                    break;
                case nameof(ITileLayer.PlanesUnaligned):
                    target.PlanesUnaligned = source.PlanesUnaligned;
                    break;
                case nameof(ITileLayer.TimeFrames):
                    target.TimeFrames = source.TimeFrames;
                    break;
                case nameof(ITileLayer.HorizontalOverlap):
                    target.HorizontalOverlap = source.HorizontalOverlap;
                    break;
                case nameof(ITileLayer.VerticalOverlap):
                    target.VerticalOverlap = source.VerticalOverlap;
                    break;
                case nameof(ITileLayer.TileHfw):
                    target.TileHfw = source.TileHfw;
                    break;
                case nameof(ITileLayer.TotalHfw):
                    target.TotalHfw = source.TotalHfw;
                    break;
                case nameof(ITileLayer.Origin):
                    target.Origin = source.Origin;
                    break;
                case nameof(ITileLayer.ScanRotation):
                    target.ScanRotation = source.ScanRotation;
                    break;
                case nameof(ITileLayer.TilePixelWidth):
                    target.TilePixelWidth = source.TilePixelWidth;
                    break;
                case nameof(ITileLayer.TilePixelHeight):
                    target.TilePixelHeight = source.TilePixelHeight;
                    break;
                case nameof(ITileLayer.PixelFormat):
                    target.PixelFormat = source.PixelFormat;
                    break;
                case nameof(ITileLayer.ReferenceChannelIndex):
                    target.ReferenceChannelIndex = source.ReferenceChannelIndex;
                    break;
                case nameof(ITileLayer.SuspendTileUpdates):
                    target.SuspendTileUpdates = source.SuspendTileUpdates;
                    break;
                case nameof(ITileLayer.AutoHistogramEqualization):
                    target.AutoHistogramEqualization = source.AutoHistogramEqualization;
                    break;
                case nameof(ITileLayer.AcquisitionProgress):
                    target.AcquisitionProgress = source.AcquisitionProgress;
                    break;
                case nameof(ITileLayer.MaskShape):
                    target.MaskShape = source.MaskShape;
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Registers the list under a new GUID and attaches change handlers to each layer; the
        /// returned id is what AddLayerToSyncCollection expects.
        /// </summary>
        public Guid CreateNewSyncCollection(List<ITileLayer> layersToSync)
        {
            var newCollectionId = Guid.NewGuid();
            LayerSyncCollections.Add(newCollectionId, layersToSync);
            foreach (var tileLayer in layersToSync)
            {
                SetupTileLayer(tileLayer, newCollectionId);
            }
            return newCollectionId;
        }

        /// <summary>
        /// Throws if the id is unknown; a layer already in the collection is left alone, so its
        /// handlers are not attached twice.
        /// </summary>
        public void AddLayerToSyncCollection(Guid syncCollectionId, ITileLayer layer)
        {
            if (!LayerSyncCollections.ContainsKey(syncCollectionId))
            {
                throw new Exception("desired synchronizer group doesn't exist");
            }
            if (!LayerSyncCollections[syncCollectionId].Contains(layer))
            {
                LayerSyncCollections[syncCollectionId].Add(layer);
                SetupTileLayer(layer, syncCollectionId);
            }
        }

        /// <summary>
        /// Each handler captures collectionId, so a layer placed in two collections queues a
        /// separate request for each one.
        /// </summary>
        protected virtual void SetupTileLayer(ITileLayer tileLayer, Guid collectionId)
        {
            InitialSetupForTileset(tileLayer);
            tileLayer.DragStarted += (sender, args) =>
            {
                layerBeingDragged = true;
            };

            tileLayer.DragFinished += (sender, args) =>
            {
                layerBeingDragged = false;
            };

            tileLayer.PropertyChanged += (sender, args) =>
            {
                QueueChange(tileLayer, collectionId, typeof(ITileLayer), args.PropertyName);
            };
        }

        /// <summary>
        /// Called once for each other layer of a collection after a position change; the base does
        /// nothing, so position values are synced only by an override.
        /// </summary>
        protected virtual void PositionChanged(ITileLayer tileLayer)
        {
        }

        /// <summary>
        /// Called for a target right after each physical dimension property is copied to it, before
        /// the full re-copy in EnsurePhysicalDimensionsMatch.
        /// </summary>
        protected virtual void PhysicalDimensionChanged(ITileLayer changed)
        {
        }

        /// <summary>
        /// Runs first in SetupTileLayer, before any handlers are attached.
        /// </summary>
        protected virtual void InitialSetupForTileset(ITileLayer tileLayer)
        {
        }

        /// <summary>
        /// Drops a change if its name is blacklisted, its type has no update action, a sync is
        /// running, or it is a position change during a drag; otherwise it queues it and restarts
        /// the timer under the lock.
        /// </summary>
        protected void QueueChange(ITileLayer layerChanged, Guid collectionId, Type propertyCollectionType, string propertyName)
        {
            if (PropertyBlackOutList.Contains(propertyName) || !UpdateActionForTypeDictionary.ContainsKey(propertyCollectionType) || updatingInProgress || PositionWhiteList.Contains(propertyName) && layerBeingDragged)
            {
                return;
            }
            lock (updateLock)
            {
                updateTimer.Stop();
                if (PositionWhiteList.Contains(propertyName))
                {
                    var newKey = new UpdateRequestKey(layerChanged, collectionId);
                    // Only the collection id is compared, so later position changes from other
                    // layers of the same collection within the window add nothing.
                    var exists = positionUpdateList.FirstOrDefault(existingKey => existingKey.CollectionIdToUpdate == newKey.CollectionIdToUpdate);

                    if (exists == null)
                    {
                        positionUpdateList.Add(newKey);
                    }
                }
                else
                {
                    var newKey = new PropertyUpdateRequestKey(layerChanged, collectionId, propertyCollectionType);
                    // Matches on collection, layer Guid and type; a repeat of the same property
                    // adds nothing, a new one is appended to that key's list.
                    var exists = propertyUpdateQueue.Keys.FirstOrDefault(existingKey => existingKey.CollectionIdToUpdate == newKey.CollectionIdToUpdate
                                                                                        && existingKey.TileLayerChanged.Guid == newKey.TileLayerChanged.Guid
                                                                                        && existingKey.PropertyCollectionType == newKey.PropertyCollectionType);
                    if (exists != null)
                    {
                        var list = propertyUpdateQueue[exists];
                        if (!list.Contains(propertyName))
                        {
                            list.Add(propertyName);
                        }
                    }
                    else
                    {
                        propertyUpdateQueue.Add(newKey, new List<string> { propertyName });
                    }
                }
                updateTimer.Start();
            }
        }

        private class PropertyUpdateRequestKey : UpdateRequestKey
        {
            public Type PropertyCollectionType { get; }

            public PropertyUpdateRequestKey(ITileLayer tilelayer, Guid collectionid, Type collectionType) : base(tilelayer, collectionid)
            {
                PropertyCollectionType = collectionType;
            }
        }

        /// <summary>
        /// Identifies which layer changed and which collection to update; compared by reference,
        /// hence the field-by-field searches in QueueChange.
        /// </summary>
        private class UpdateRequestKey
        {
            public ITileLayer TileLayerChanged { get; }
            public Guid CollectionIdToUpdate { get; }

            public UpdateRequestKey(ITileLayer tilelayer, Guid collectionid)
            {
                TileLayerChanged = tilelayer;
                CollectionIdToUpdate = collectionid;
            }
        }

        /// <summary>
        /// Runs on the timer's thread once the quiet period ends.
        /// </summary>
        private void UpdateTimerFinished(object sender, ElapsedEventArgs e)
        {
            ExecuteUpdateQueues();
        }

        /// <summary>
        /// Holds updateLock for the whole run, so QueueChange callers wait until both queues are
        /// applied and cleared. Progress is split evenly per request: with 2 property requests and
        /// 1 position request each gets 33.3; a property request with 2 names and 4 other layers
        /// then adds 33.3 / 2 / 4 ≈ 4.17 per copy.
        /// </summary>
        private void ExecuteUpdateQueues()
        {
            lock (updateLock)
            {
                // Open up a progress dialog
                using (var progressDialog = dialogService.ShowWaitingDialog("Updating tile set array. Please wait...", "Updating tile set array"))
                {
                    using (Performance.Log("Synchronizing tile layer collection"))
                    {
                        try
                        {
                            // Set before any copy so the PropertyChanged events those copies raise
                            // are dropped by QueueChange.
                            updatingInProgress = true;
                            var progressContent = progressDialog.Content;
                            int totalArrayOperationCount = propertyUpdateQueue.Count + positionUpdateList.Count;
                            double progressOuterIncrement = 100.0 / totalArrayOperationCount;
                            double runningCountOfProgress = 0;
                            progressContent.UpdateProgress(0);
                            progressContent.Description = "Synchronizing Properties...";
                            foreach (var syncRequest in propertyUpdateQueue)
                            {
                                ITileLayer layerChanged = syncRequest.Key.TileLayerChanged;
                                Guid syncId = syncRequest.Key.CollectionIdToUpdate;
                                Type propType = syncRequest.Key.PropertyCollectionType;
                                List<string> properties = syncRequest.Value;
                                var updateAction = UpdateActionForTypeDictionary[propType];
                                // Throws KeyNotFoundException if the collection is gone, e.g.
                                // cleared on project change after queuing; that is caught below.
                                var otherLayers = GetOtherLayersFromSyncGroup(layerChanged, syncId);
                                bool needsPhysicalSync = false;
                                double progressInnerIncrement = progressOuterIncrement / properties.Count;
                                foreach (var property in properties)
                                {
                                    foreach (var affectee in otherLayers)
                                    {
                                        updateAction.Invoke(property, layerChanged, affectee);
                                        if (PhysicalDimensionWhiteList.Contains(property))
                                        {
                                            PhysicalDimensionChanged(affectee);
                                            needsPhysicalSync = true;
                                        }
                                        var progressInnerIncrementInLoop = progressInnerIncrement / otherLayers.Count;
                                        runningCountOfProgress += progressInnerIncrementInLoop;
                                        progressContent.UpdateProgress(runningCountOfProgress);
                                    }
                                }
                                // Copies every physical dimension name, not just the changed ones,
                                // once all listed properties of this request are done.
                                if (needsPhysicalSync)
                                {
                                    foreach (var affectee in otherLayers)
                                    {
                                        EnsurePhysicalDimensionsMatch(layerChanged, affectee);
                                    }
                                }
                            }
                            // Position requests copy no values here; each other layer only gets
                            // the PositionChanged hook.
                            if (positionUpdateList.Count > 0)
                            {
                                progressContent.Description = "Synchronizing Locations...";
                                foreach (var syncRequest in positionUpdateList)
                                {
                                    ITileLayer layerChanged = syncRequest.TileLayerChanged;
                                    Guid syncId = syncRequest.CollectionIdToUpdate;
                                    var otherLayers = GetOtherLayersFromSyncGroup(layerChanged, syncId);
                                    double progressInnerIncrement = progressOuterIncrement / otherLayers.Count;
                                    foreach (var affectee in otherLayers)
                                    {
                                        PositionChanged(affectee);
                                        runningCountOfProgress += progressInnerIncrement;
                                        progressContent.UpdateProgress(runningCountOfProgress);
                                    }
                                }
                            }
                        }
                        catch (ArgumentException e)
                        {
                            // Any exception ends the run, so requests not yet reached are not
                            // applied.
                            Log.Error("error syncing properties", e);
                        }
                        catch (Exception e)
                        {
                            Log.Error("error trying to update tile set array", e);
                        }
                        finally
                        {
                            // Both queues are cleared even after an error, so failed requests are
                            // dropped rather than retried.
                            updatingInProgress = false;
                            propertyUpdateQueue.Clear();
                            positionUpdateList.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps, in order, only the layers the layers manager still finds by Guid.
        /// </summary>
        private List<ITileLayer> RemoveMissingLayers(List<ITileLayer> collectionToCheck)
        {
            var newList = new List<ITileLayer>();
            foreach (var layer in collectionToCheck)
            {
                if (layersManagerService.FindLayer(layer.Guid) != null)
                {
                    newList.Add(layer);
                }
            }

            return newList;
        }

        /// <summary>
        /// Non-tile layers are ignored; the layer is removed from every collection that holds it,
        /// and a collection left empty stays registered.
        /// </summary>
        private void RemoveLayerFromCollections(ILayer layer)
        {
            if (layer is ITileLayer tileLayer)
            {
                foreach (var kvp in LayerSyncCollections)
                {
                    if (kvp.Value.Contains(tileLayer))
                    {
                        kvp.Value.Remove(tileLayer);
                    }
                }
            }
        }
        private void EnsurePhysicalDimensionsMatch(ITileLayer source, ITileLayer target)
        {
            foreach (var property in PhysicalDimensionWhiteList)
            {
                UpdateTileLayer(property, source, target);
            }
        }
        /// <summary>
        /// Works on a copy of the stored list without the changed layer and without layers no
        /// longer known to the layers manager; an unknown id throws KeyNotFoundException.
        /// </summary>
        private List<ITileLayer> GetOtherLayersFromSyncGroup(ITileLayer layerChanged, Guid collectionId)
        {
            var otherLayers = LayerSyncCollections[collectionId].ToList();
            otherLayers.Remove(layerChanged);
            otherLayers = RemoveMissingLayers(otherLayers);
            return otherLayers;
        }

        #region IDisposable Support

        /// <summary>
        /// Runs OnDispose(true) only on the first call, which disposes the timer.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                updateTimer.Dispose();
            }
        }

        /// <summary>
        /// Calls OnDispose(false), which in the base disposes nothing.
        /// </summary>
        ~BaseTileLayerCollectionSynchronizer()
        {
            OnDispose(false);
        }

        #endregion IDisposable Support
    }
}
