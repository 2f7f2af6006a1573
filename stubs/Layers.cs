// Stand-in of the host application: its layer types, kept in memory, and the annotation, tile layer
// and microscope managers that make them.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface ILayer
    {
        Guid Guid { get; }
        string DisplayName { get; set; }
    }

    public interface ILayerGroup : ILayer
    {
        IList<ILayer> Layers { get; }
    }

    public interface ITileLayer : ILayer, INotifyPropertyChanged
    {
        Guid PluginGuid { get; }
        Position Origin { get; }
        Length Width { get; }
        Length Height { get; }
        Angle Rotation { get; }
        bool HasAcquiredTiles { get; }
        void Reset();
    }

    public interface IAnnotationLayer : ILayer, INotifyPropertyChanged
    {
        Position Origin { get; }
        Angle Rotation { get; set; }
        Length Width { get; }
        Length Height { get; }
        Angle StageRotation { get; }
        Matrix Transform { get; }
    }

    public interface IAnnotationManager
    {
        IAnnotationLayer CreateRectangle(ILayerGroup parent, Position origin, Length width, Length height, Angle rotation, Angle stageRotation);
    }

    public interface ITileLayerManager
    {
        ITileLayer CreateTileLayer(ILayerGroup parent, Position origin, Length width, Length height, Angle rotation, Guid pluginGuid);
    }

    public interface IMicroscopeManager
    {
        Position CurrentStagePosition { get; }
        bool IsConnected { get; }
    }

    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer) { Layer = layer; }

        public ILayer Layer { get; private set; }
    }

    /// <summary>A drag on the viewer: centre in metres, size and the viewer's rotation.</summary>
    public class ViewerDragData
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Length Width { get; set; }
        public Length Height { get; set; }
        public Angle ViewerRotation { get; set; }
    }

    public class Layer : ILayer, INotifyPropertyChanged
    {
        private readonly Guid guid = Guid.NewGuid();

        public Guid Guid { get { return guid; } }
        public string DisplayName { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value)) return;
            field = value;
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    public class LayerGroup : Layer, ILayerGroup
    {
        private readonly List<ILayer> layers = new List<ILayer>();

        public IList<ILayer> Layers { get { return layers; } }
    }

    public class AnnotationLayer : Layer, IAnnotationLayer
    {
        private Angle rotation;

        public Position Origin { get; set; }
        public Angle Rotation { get { return rotation; } set { Set(ref rotation, value, "Rotation"); } }
        public Length Width { get; set; }
        public Length Height { get; set; }
        public Angle StageRotation { get; set; }
        public Matrix Transform { get; set; }
    }

    public class TileLayer : Layer, ITileLayer
    {
        private Length width;
        private Length height;
        private bool hasAcquiredTiles;

        public Guid PluginGuid { get; set; }
        public Position Origin { get; set; }
        public Length Width { get { return width; } set { Set(ref width, value, "Width"); } }
        public Length Height { get { return height; } set { Set(ref height, value, "Height"); } }
        public Angle Rotation { get; set; }
        public bool HasAcquiredTiles { get { return hasAcquiredTiles; } set { Set(ref hasAcquiredTiles, value, "HasAcquiredTiles"); } }

        public void Reset()
        {
            HasAcquiredTiles = false;
            Console.WriteLine("[tiles] " + DisplayName + " reset");
        }
    }

    public class AnnotationManager : IAnnotationManager
    {
        private readonly Services.LayersManagerService layers;
        private int count;

        public AnnotationManager(Services.LayersManagerService layers) { this.layers = layers; }

        public IAnnotationLayer CreateRectangle(ILayerGroup parent, Position origin, Length width, Length height, Angle rotation, Angle stageRotation)
        {
            var rectangle = new AnnotationLayer { DisplayName = "Rectangle " + ++count, Origin = origin, Width = width, Height = height, Rotation = rotation, StageRotation = stageRotation, Transform = Matrix.Identity };
            layers.Add(rectangle, parent);
            return rectangle;
        }
    }

    public class TileLayerManager : ITileLayerManager
    {
        private readonly Services.LayersManagerService layers;
        private int count;

        public TileLayerManager(Services.LayersManagerService layers) { this.layers = layers; }

        /// <summary>Makes no tile set for an area without size.</summary>
        public ITileLayer CreateTileLayer(ILayerGroup parent, Position origin, Length width, Length height, Angle rotation, Guid pluginGuid)
        {
            if (width.Meters <= 0 || height.Meters <= 0) return null;
            var tileSet = new TileLayer { DisplayName = "Tile Set " + ++count, PluginGuid = pluginGuid, Origin = origin, Width = width, Height = height, Rotation = rotation };
            layers.Add(tileSet, parent);
            return tileSet;
        }
    }

    public class MicroscopeManager : IMicroscopeManager
    {
        public Position CurrentStagePosition { get; set; }
        public bool IsConnected { get; set; }
    }
}
