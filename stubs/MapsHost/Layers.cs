// Stand-in for the MAPS application: its layers, each property raising PropertyChanged when it changes.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;

namespace MapsHost
{
    public abstract class Layer : ILayer
    {
        private readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; } = Guid.NewGuid();
        public bool IsSelected { get => Get<bool>(); set => Set(value); }
        public bool IsExpanded { get => Get<bool>(); set => Set(value); }
        public string DisplayName { get => Get<string>(); set => Set(value); }
        public string ProjectFileSystemPath { get => Get<string>(); set => Set(value); }
        public bool HasAcquiredTiles { get => Get<bool>(); set => Set(value); }
        public bool AllTilesAreAcquired { get => Get<bool>(); set => Set(value); }
        public int Permissions { get => Get<int>(); set => Set(value); }
        public Position Origin { get => Get<Position>(); set => Set(value); }

        protected T Get<T>([CallerMemberName] string propertyName = null)
        {
            return values.TryGetValue(propertyName, out object value) ? (T)value : default(T);
        }

        protected void Set<T>(T value, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(Get<T>(propertyName), value))
            {
                values[propertyName] = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class LayerGroup : Layer, ILayerGroup
    {
    }

    public class AnnotationLayer : Layer, IAnnotationLayer
    {
    }

    public class TileLayer : Layer, ITileLayer
    {
        public event EventHandler DragStarted;
        public event EventHandler DragFinished;

        public Guid PluginGuid { get => Get<Guid>(); set => Set(value); }
        public int Columns { get => Get<int>(); set => Set(value); }
        public int Rows { get => Get<int>(); set => Set(value); }
        public int Planes { get => Get<int>(); set => Set(value); }
        public Length PlaneSpacing { get => Get<Length>(); set => Set(value); }
        public Length FirstPlaneDistance { get => Get<Length>(); set => Set(value); }
        public int ReferencePlaneIndex { get => Get<int>(); set => Set(value); }
        public int DisplayPlaneIndex { get => Get<int>(); set => Set(value); }
        public int FirstPlaneIndex { get => Get<int>(); set => Set(value); }
        public bool PlanesUnaligned { get => Get<bool>(); set => Set(value); }
        public int TimeFrames { get => Get<int>(); set => Set(value); }
        public double HorizontalOverlap { get => Get<double>(); set => Set(value); }
        public double VerticalOverlap { get => Get<double>(); set => Set(value); }
        public Length TileHfw { get => Get<Length>(); set => Set(value); }
        public Length TotalHfw { get => Get<Length>(); set => Set(value); }
        public Angle ScanRotation { get => Get<Angle>(); set => Set(value); }
        public int TilePixelWidth { get => Get<int>(); set => Set(value); }
        public int TilePixelHeight { get => Get<int>(); set => Set(value); }
        public string PixelFormat { get => Get<string>(); set => Set(value); }
        public int ReferenceChannelIndex { get => Get<int>(); set => Set(value); }
        public bool SuspendTileUpdates { get => Get<bool>(); set => Set(value); }
        public bool AutoHistogramEqualization { get => Get<bool>(); set => Set(value); }
        public double AcquisitionProgress { get => Get<double>(); set => Set(value); }
        public string MaskShape { get => Get<string>(); set => Set(value); }
        public Position StagePosition { get => Get<Position>(); set => Set(value); }
        public Angle LayerRotation { get => Get<Angle>(); set => Set(value); }
        public Length Width { get => Get<Length>(); set => Set(value); }
        public Length Height { get => Get<Length>(); set => Set(value); }
        public Length TileVfw { get => Get<Length>(); set => Set(value); }
        public Length TotalVfw { get => Get<Length>(); set => Set(value); }

        public void StartDrag()
        {
            DragStarted?.Invoke(this, EventArgs.Empty);
        }

        public void FinishDrag()
        {
            DragFinished?.Invoke(this, EventArgs.Empty);
        }
    }
}
