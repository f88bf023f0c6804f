/*
 * Tests how a tile layer synchronizer keeps linked tile layers in step inside a MapsApplication
 * host, and when a tile layer job creator accepts a layer. Each test starts with layers a, b and c
 * added to the host and linked in one sync collection. A change to a is made through Synchronize,
 * which waits for the synchronizer's waiting dialog; the results are then read from the other
 * layers and from the hook calls that TestSynchronizer records in order. Dispose disposes the
 * synchronizer after each test.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using MapsHost;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;

namespace Maps.Plugins.Manager.Tests
{
    // The plugin's part: a synchronizer that notes its hooks, and a job creator.
    public class TestSynchronizer : BaseTileLayerCollectionSynchronizer
    {
        public readonly List<ITileLayer> PhysicalDimensionChanges = new List<ITileLayer>();
        public readonly List<ITileLayer> PositionChanges = new List<ITileLayer>();

        public override Guid pluginGuid { get; } = Guid.NewGuid();

        public List<ITileLayer> Collection(Guid collectionId)
        {
            // Exposes the base class's collection for an id, so tests can check its members and
            // their order.
            return LayerSyncCollections[collectionId];
        }

        protected override void PhysicalDimensionChanged(ITileLayer changed)
        {
            PhysicalDimensionChanges.Add(changed);
        }

        protected override void PositionChanged(ITileLayer tileLayer)
        {
            PositionChanges.Add(tileLayer);
        }
    }

    public class TestJobCreator : BaseTileLayerJobCreator
    {
        public TestJobCreator(Guid pluginGuid, ILayersManagerService layersManagerService) : base(null, layersManagerService)
        {
            // The creator serves the layers whose PluginGuid equals the one set here, as the last
            // test checks.
            PluginGuid = pluginGuid;
        }

        public override IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer)
        {
            return null;
        }
    }

    public class TileLayerTests : IDisposable
    {
        private readonly MapsApplication host = new MapsApplication();
        private readonly TestSynchronizer synchronizer = new TestSynchronizer();
        private readonly TileLayer a = new TileLayer(), b = new TileLayer(), c = new TileLayer();
        private readonly Guid collectionId;

        public TileLayerTests()
        {
            foreach (var layer in new[] { a, b, c })
            {
                host.LayersManager.Add(layer);
            }
            // The collection is built from a and b and then grows by c, so both ways of adding
            // members are used and the collection holds a, b, c in that order.
            collectionId = synchronizer.CreateNewSyncCollection(new List<ITileLayer> { a, b });
            synchronizer.AddLayerToSyncCollection(collectionId, c);
        }

        public void Dispose()
        {
            synchronizer.Dispose();
        }

        /// <summary>
        /// Makes the change and waits until the synchronizer's waiting dialog has closed.
        /// </summary>
        private WaitingDialog Synchronize(Action change)
        {
            var before = host.Dialogs.LastDialog;
            change();
            // Waits at most five seconds for a dialog other than the one seen before the change,
            // and for it to have closed; if none appears, the assertion fails instead of the test
            // hanging.
            Assert.True(SpinWait.SpinUntil(() => host.Dialogs.LastDialog != before && !host.Dialogs.LastDialog.IsOpen, TimeSpan.FromSeconds(5)));
            return host.Dialogs.LastDialog;
        }

        [Fact]
        public void ChangeOnOneLayerReachesTheOthers()
        {
            var tileHfw = new Length(2e-4);

            var dialog = Synchronize(() =>
            {
                a.Columns = 4;
                a.TileHfw = tileHfw;
            });

            Assert.All(new[] { b, c }, layer => Assert.Equal((4, tileHfw), (layer.Columns, layer.TileHfw)));
            // Two properties changed on a, and each one runs the hook for b and then for c, which
            // gives four calls.
            Assert.Equal(new ITileLayer[] { b, c, b, c }, synchronizer.PhysicalDimensionChanges);
            // Progress is compared with 100 to nine decimal places, so the dialog ended fully
            // complete.
            Assert.Equal(100, dialog.Progress, 9);
        }

        [Fact]
        public void BlackListedPropertyIsNotCopied()
        {
            Synchronize(() =>
            {
                a.AcquisitionProgress = 0.5;
                a.Rows = 3;
            });

            // Rows reaches b, but AcquisitionProgress stays at its default of 0, so that property
            // is excluded from copying.
            Assert.Equal((3, 0.0), (b.Rows, b.AcquisitionProgress));
        }

        [Fact]
        public void PositionChangeCallsHookForOtherLayersWithoutCopying()
        {
            var origin = new Position(new Length(1e-3), default, default, default, null, null);

            Synchronize(() => a.Origin = origin);

            Assert.Equal(new ITileLayer[] { b, c }, synchronizer.PositionChanges);
            // b's Origin stays at its default, because a position change only runs the hook for
            // the other layers and copies nothing.
            Assert.Equal(default, b.Origin);
        }

        [Fact]
        public void PositionChangesWhileDraggingAreIgnored()
        {
            Synchronize(() =>
            {
                a.StartDrag();
                a.Origin = new Position(new Length(1e-3), default, default, default, null, null);
                // Synchronize waits for a new dialog, and the Rows change supplies one while the
                // Origin change made during the drag is ignored.
                a.Rows = 3;
            });
            Assert.Empty(synchronizer.PositionChanges);

            Synchronize(() =>
            {
                a.FinishDrag();
                a.Origin = new Position(new Length(2e-3), default, default, default, null, null);
            });
            Assert.Equal(new ITileLayer[] { b, c }, synchronizer.PositionChanges);
        }

        [Fact]
        public void RemovedLayerLeavesItsCollection()
        {
            host.LayersManager.Remove(b);

            // Removing b from the host takes it out of the collection and keeps the rest in their
            // order.
            Assert.Equal(new ITileLayer[] { a, c }, synchronizer.Collection(collectionId));
        }

        [Fact]
        public void CollectionsAreClearedWhenTheProjectChanges()
        {
            // An unknown collection id throws exactly Exception, because Assert.Throws does not
            // accept derived types.
            Assert.Throws<Exception>(() => synchronizer.AddLayerToSyncCollection(Guid.NewGuid(), a));

            host.ProjectManager.ChangeProject();

            // After the project changes, the id that was valid before is unknown as well.
            Assert.Throws<Exception>(() => synchronizer.AddLayerToSyncCollection(collectionId, a));
        }

        [Fact]
        public void JobCreatorServesItsPluginsLayersUntilAllTilesAreAcquired()
        {
            var creator = new TestJobCreator(Guid.NewGuid(), host.LayersManager);
            a.PluginGuid = creator.PluginGuid;

            Assert.True(creator.CanServe(a));
            Assert.False(creator.CanServe(b));
            Assert.True(creator.ShouldCreateJobForTileLayer(a));

            a.AllTilesAreAcquired = true;

            // Setting AllTilesAreAcquired makes ShouldCreateJobForTileLayer return false for the
            // same layer.
            Assert.False(creator.ShouldCreateJobForTileLayer(a));
        }
    }
}
