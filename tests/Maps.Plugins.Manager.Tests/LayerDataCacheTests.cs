/*
 * Tests that a plugin's per-layer data cache creates, saves, reloads and drops a TestLayerData
 * object in step with the layer and project events of a MapsApplication host. TestLayerData raises
 * PropertyChanged on each Value set, and the cache passes this on as ParametersChanged. Every test
 * builds its caches on the shared host and pluginGuid fields, so a second cache with the same pair
 * can read what the first one saved.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces;
using MapsHost;
using Xunit;

namespace Maps.Plugins.Manager.Tests
{
    // The plugin's part: its data for a layer.
    [DataContract]
    public class TestLayerData : INotifyPropertyChanged
    {
        private int value;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public int Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // The event is raised on every set, with no check for an unchanged value, which is
                // what lets the first test see ParametersChanged with the name Value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }
    }

    public class LayerDataCacheTests
    {
        private readonly MapsApplication host = new MapsApplication();
        private readonly Guid pluginGuid = Guid.NewGuid();

        [Fact]
        public void TileLayerDataIsCreatedSavedAndRemovedWithTheLayer()
        {
            var cache = new TileLayerDataCache<TestLayerData>(pluginGuid, host);
            var layer = new TileLayer();
            host.LayersManager.Add(layer);
            LayerDataArgs<TestLayerData> created = null, removed = null;
            string changed = null;
            cache.LayerDataCreated += (sender, args) => created = args;
            cache.LayerDataRemoved += (sender, args) => removed = args;
            cache.ParametersChanged += (sender, args) => changed = args.PropertyName;

            // GetParameters only looks data up and returns null until GetOrCreateParameters has
            // made it; making it also raises LayerDataCreated.
            Assert.Null(cache.GetParameters(layer));
            var data = cache.GetOrCreateParameters(layer);
            Assert.Same(data, created.Data);
            Assert.Same(layer, created.Layer);
            data.Value = 7;
            Assert.Equal(nameof(TestLayerData.Value), changed);

            host.Application.SaveProject();
            // A fresh cache on the same plugin GUID and host finds the saved 7, so SaveProject has
            // written the data out to where the cache reads it.
            Assert.Equal(7, new TileLayerDataCache<TestLayerData>(pluginGuid, host).GetParameters(layer).Value);

            host.LayersManager.Remove(layer);
            Assert.Same(data, removed.Data);
            // Removing the layer drops its data from the host's configuration as well as from the
            // cache.
            Assert.Null(host.Configuration.GetLayerData<TestLayerData>(pluginGuid, layer));
        }

        [Fact]
        public void EachCacheServesItsOwnKindOfLayer()
        {
            ILayer tile = new TileLayer(), group = new LayerGroup(), annotation = new AnnotationLayer();
            var caches = new (LayerDataCache<TestLayerData> Cache, ILayer[] Served)[]
            {
                (new TileLayerDataCache<TestLayerData>(pluginGuid, host), new[] { tile }),
                (new VisibleLayerDataCache<TestLayerData>(pluginGuid, host), new[] { tile, annotation }),
                (new GroupLayerDataCache<TestLayerData>(pluginGuid), new[] { group }),
                (new AnnotationLayerDataCache<TestLayerData>(pluginGuid), new[] { annotation })
            };

            foreach (var (cache, served) in caches)
            {
                // GetOrCreateParameters returns null for a kind of layer the cache does not serve;
                // for example, the visible-layer cache makes data for the tile and annotation
                // layers but not for the group.
                Assert.Equal(served, new[] { tile, group, annotation }.Where(layer => cache.GetOrCreateParameters(layer) != null));
            }
        }

        [Fact]
        public void ProjectChangingSavesAndEmptiesTheCache()
        {
            var cache = new GroupLayerDataCache<TestLayerData>(pluginGuid, host);
            var layer = new LayerGroup();
            LayerDataArgs<TestLayerData> removed = null;
            cache.LayerDataRemoved += (sender, args) => removed = args;
            var data = cache.GetOrCreateParameters(layer);
            data.Value = 5;

            host.Application.ChangeProject();

            Assert.Same(data, removed.Data);
            var reloaded = cache.GetParameters(layer);
            // After ChangeProject the cache hands out a new object read back from the saved data
            // rather than the one it removed, yet Value is still 5.
            Assert.NotSame(data, reloaded);
            Assert.Equal(5, reloaded.Value);
        }
    }
}
