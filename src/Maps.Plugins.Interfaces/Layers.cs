/*
 * Declares the layer contracts: every layer has a plugin-data GUID, change notification, and
 * display and state flags, while visible, group and annotation layers add no members. A tile layer
 * adds tile-grid settings such as columns, rows, planes, time frames, overlaps, field widths,
 * rotation and pixel size. Most of these can be read and written; stage position, layer rotation,
 * size and vertical field widths are read-only, and there are drag start and finish events.
 */
using System;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    public interface ILayerPluginInfo
    {
        /// <summary>
        /// Gets the GUID the plugins' data of the layer is stored under.
        /// </summary>
        Guid Guid { get; }
    }

    public interface ILayer : ILayerPluginInfo, INotifyPropertyChanged
    {
        bool IsSelected { get; }
        bool IsExpanded { get; }
        string DisplayName { get; }
        string ProjectFileSystemPath { get; }
        bool HasAcquiredTiles { get; }
        bool AllTilesAreAcquired { get; }
        int Permissions { get; }
        /// <summary>
        /// Origin is the only member of ILayer that can be set.
        /// </summary>
        Position Origin { get; set; }
    }

    public interface IVisibleLayer : ILayer
    {
    }

    public interface ILayerGroup : ILayer
    {
    }

    public interface IAnnotationLayer : IVisibleLayer
    {
    }

    public interface ITileLayer : IVisibleLayer
    {
        /// <summary>
        /// Read-only in this contract; the example assigns it on its own concrete layer and builds
        /// its synchronizer and cache with the same GUID.
        /// </summary>
        Guid PluginGuid { get; }
        int Columns { get; set; }
        int Rows { get; set; }
        int Planes { get; set; }
        Length PlaneSpacing { get; set; }
        Length FirstPlaneDistance { get; set; }
        int ReferencePlaneIndex { get; set; }
        int DisplayPlaneIndex { get; set; }
        int FirstPlaneIndex { get; set; }
        bool PlanesUnaligned { get; set; }
        int TimeFrames { get; set; }
        double HorizontalOverlap { get; set; }
        double VerticalOverlap { get; set; }
        Length TileHfw { get; set; }
        Length TotalHfw { get; set; }
        Angle ScanRotation { get; set; }
        int TilePixelWidth { get; set; }
        int TilePixelHeight { get; set; }
        string PixelFormat { get; set; }
        int ReferenceChannelIndex { get; set; }
        bool SuspendTileUpdates { get; set; }
        bool AutoHistogramEqualization { get; set; }
        double AcquisitionProgress { get; set; }
        string MaskShape { get; set; }
        Position StagePosition { get; }
        Angle LayerRotation { get; }
        Length Width { get; }
        Length Height { get; }
        Length TileVfw { get; }
        Length TotalVfw { get; }

        event EventHandler DragStarted;
        event EventHandler DragFinished;
    }

    /// <summary>
    /// Carries the affected layer; it is the argument type of ILayersManagerService.LayerRemoved.
    /// </summary>
    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; }
    }
}
