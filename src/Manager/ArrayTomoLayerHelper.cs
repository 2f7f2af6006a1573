using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// Remembers the kind of each layer it creates. A layer that the host removes is forgotten and
    /// dropped from the layer data of every frame.
    /// </summary>
    public class ArrayTomoLayerHelper : IArrayTomoLayerHelper
    {
        private readonly ILayersManagerService layersManagerService;
        private readonly IViewerService viewerService;
        private readonly ITileLayerManager tileLayerManager;
        private readonly ILayerDataCache<FrameParameters> frameDataCache;
        private readonly Dictionary<Guid, ArrayTomoLayerType> layerTypes = new Dictionary<Guid, ArrayTomoLayerType>();
        private int sampleArrayCount;
        private int tileArrayCount;

        public ArrayTomoLayerHelper(
            ILayersManagerService layersManagerService,
            IViewerService viewerService,
            ITileLayerManager tileLayerManager,
            ILayerDataCache<FrameParameters> frameDataCache)
        {
            this.layersManagerService = layersManagerService;
            this.viewerService = viewerService;
            this.tileLayerManager = tileLayerManager;
            this.frameDataCache = frameDataCache;
            layersManagerService.LayerRemoved += LayerRemoved;
        }

        private void LayerRemoved(object sender, LayerEventArgs e)
        {
            foreach (IAnnotationLayer frame in GetAllFrames())
            {
                ObservableCollection<LayerData> layers = frameDataCache.GetParameters(frame).Layers;
                foreach (LayerData data in layers.Where(item => item.LayerGuid == e.Layer.Guid).ToList())
                    layers.Remove(data);
            }
            layerTypes.Remove(e.Layer.Guid);
        }

        public ArrayTomoLayerType GetArrayTomoLayerType(ILayer layer)
        {
            ArrayTomoLayerType type;
            return layer != null && layerTypes.TryGetValue(layer.Guid, out type) ? type : ArrayTomoLayerType.None;
        }

        public bool IsLayerFromArrayTomo(ILayer layer)
        {
            return GetArrayTomoLayerType(layer) != ArrayTomoLayerType.None;
        }

        public ILayerGroup CreateNewSampleArrayGroup()
        {
            ILayerGroup sampleArray = CreateGroup("Sample Array " + ++sampleArrayCount, null, ArrayTomoLayerType.SampleArrayGroup);
            CreateGroup("Frames", sampleArray, ArrayTomoLayerType.FrameGroup);
            return sampleArray;
        }

        public ILayerGroup CreateTileArrayGroup(ILayerGroup sampleArray)
        {
            return CreateGroup("Tile Set Array " + ++tileArrayCount, sampleArray, ArrayTomoLayerType.TileArrayGroup);
        }

        private ILayerGroup CreateGroup(string name, ILayerGroup parent, ArrayTomoLayerType type)
        {
            ILayerGroup group = layersManagerService.CreateLayerGroup(name, parent);
            layerTypes[group.Guid] = type;
            return group;
        }

        /// <summary>
        /// The sample array that holds the layer, or the layer itself when it is one. Throws for
        /// null and for a layer outside every sample array.
        /// </summary>
        public ILayerGroup GetSampleArrayGroup(ILayer layer)
        {
            for (ILayer current = layer; current != null; current = layersManagerService.FindParent(current.Guid))
            {
                if (GetArrayTomoLayerType(current) == ArrayTomoLayerType.SampleArrayGroup)
                    return (ILayerGroup)current;
            }
            throw new Exception("The layer is not part of a sample array.");
        }

        public ILayerGroup GetFrameGroup(ILayer layer)
        {
            return GetSampleArrayGroup(layer).Layers.OfType<ILayerGroup>().FirstOrDefault(l => GetArrayTomoLayerType(l) == ArrayTomoLayerType.FrameGroup);
        }

        public IAnnotationLayer CreateFrameLayer(ILayerGroup frameGroup, Position origin, Length width, Length height, Angle rotation, Angle stageRotation, IAnnotationManager annotationManager)
        {
            IAnnotationLayer frame = annotationManager.CreateRectangle(frameGroup, origin, width, height, rotation, stageRotation);
            layerTypes[frame.Guid] = ArrayTomoLayerType.Frame;
            frameDataCache.GetParameters(frame).FrameIndex = frameGroup.Layers.IndexOf(frame);
            return frame;
        }

        /// <summary>
        /// Returns null when the tile layer manager made no tile set.
        /// </summary>
        public ITileLayer CreateTilesetInFrame(ILayerGroup tileArray, IAnnotationLayer frame, Position origin, Length width, Length height, Angle rotation, ITileLayerManager tileLayerManager)
        {
            ITileLayer tileSet = tileLayerManager.CreateTileLayer(tileArray, origin, width, height, rotation, PluginGuidHolder.Guid);
            if (tileSet == null)
                return null;
            layerTypes[tileSet.Guid] = ArrayTomoLayerType.TileSetLayer;
            frameDataCache.GetParameters(frame).Layers.Add(new LayerData(tileSet.Guid, tileArray.Guid));
            return tileSet;
        }

        public ITileLayer CopyTileSetToFrame(ILayerGroup tileArray, IAnnotationLayer frame, ITileLayer source, Position position)
        {
            return CreateTilesetInFrame(tileArray, frame, position, source.Width, source.Height, source.Rotation, tileLayerManager);
        }

        public IAnnotationLayer FindFrameThatHasTileLayer(ITileLayer tileSet)
        {
            return GetAllFrames().FirstOrDefault(frame => frameDataCache.GetParameters(frame).Layers.Any(item => item.LayerGuid == tileSet.Guid));
        }

        /// <summary>
        /// Every frame of every sample array, in the order of the layer tree.
        /// </summary>
        public IEnumerable<IAnnotationLayer> GetAllFrames()
        {
            return layersManagerService.GetAllLayers().OfType<IAnnotationLayer>().Where(l => GetArrayTomoLayerType(l) == ArrayTomoLayerType.Frame).ToList();
        }

        /// <summary>
        /// Turns the view to the target frame's rotation. With centre set the view lands on the
        /// target's centre; otherwise it keeps its offset from the first frame, turned by the
        /// rotation between the two frames.
        /// </summary>
        public void MoveViewToFrame(IAnnotationLayer from, IAnnotationLayer to, bool centre)
        {
            Position target = to.Origin;
            if (!centre)
            {
                Position view = viewerService.ViewCenter;
                Position offset = new Position(view.X - from.Origin.X, view.Y - from.Origin.Y, null, null, null, null);
                Position zero = new Position(Length.FromMeters(0), Length.FromMeters(0), null, null, null, null);
                offset = AdjustPostionForRotation(to.Rotation - from.Rotation, offset, zero);
                target = new Position(to.Origin.X + offset.X, to.Origin.Y + offset.Y, view.Z, view.R, view.AT, view.BT);
            }
            viewerService.MoveView(target, to.Rotation);
        }

        public Angle NormalizeAngleTo360(Angle angle)
        {
            double degrees = angle.Degrees % 360;
            if (degrees < 0)
                degrees += 360;
            return Angle.FromDegrees(degrees >= 360 ? 0 : degrees);
        }

        /// <summary>
        /// Turns the position about the pivot, counter-clockwise with Y up. Z, R, AT and BT are
        /// kept.
        /// </summary>
        public Position AdjustPostionForRotation(Angle rotation, Position position, Position pivot)
        {
            double radians = rotation.Degrees * Math.PI / 180;
            double dx = position.X.Value.Meters - pivot.X.Value.Meters;
            double dy = position.Y.Value.Meters - pivot.Y.Value.Meters;
            Length x = Length.FromMeters(pivot.X.Value.Meters + dx * Math.Cos(radians) - dy * Math.Sin(radians));
            Length y = Length.FromMeters(pivot.Y.Value.Meters + dx * Math.Sin(radians) + dy * Math.Cos(radians));
            return new Position(x, y, position.Z, position.R, position.AT, position.BT);
        }
    }
}
