using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// Creates and finds the plug-in's layers: sample arrays, their frames and tile set arrays.
    /// </summary>
    public interface IArrayTomoLayerHelper
    {
        ArrayTomoLayerType GetArrayTomoLayerType(ILayer layer);
        bool IsLayerFromArrayTomo(ILayer layer);
        ILayerGroup CreateNewSampleArrayGroup();
        ILayerGroup CreateTileArrayGroup(ILayerGroup sampleArray);
        ILayerGroup GetSampleArrayGroup(ILayer layer);
        ILayerGroup GetFrameGroup(ILayer layer);
        IAnnotationLayer CreateFrameLayer(ILayerGroup frameGroup, Position origin, Length width, Length height, Angle rotation, Angle stageRotation, IAnnotationManager annotationManager);
        ITileLayer CreateTilesetInFrame(ILayerGroup tileArray, IAnnotationLayer frame, Position origin, Length width, Length height, Angle rotation, ITileLayerManager tileLayerManager);
        ITileLayer CopyTileSetToFrame(ILayerGroup tileArray, IAnnotationLayer frame, ITileLayer source, Position position);
        IAnnotationLayer FindFrameThatHasTileLayer(ITileLayer tileSet);
        IEnumerable<IAnnotationLayer> GetAllFrames();
        void MoveViewToFrame(IAnnotationLayer from, IAnnotationLayer to, bool centre);
        Angle NormalizeAngleTo360(Angle angle);
        Position AdjustPostionForRotation(Angle rotation, Position position, Position pivot);
    }
}
