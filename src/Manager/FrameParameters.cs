using System;
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// What the plug-in keeps per frame: its index in the frame group and the tile sets it holds.
    /// </summary>
    public class FrameParameters
    {
        public FrameParameters()
        {
            Layers = new ObservableCollection<LayerData>();
        }

        public int FrameIndex { get; set; }

        public ObservableCollection<LayerData> Layers { get; private set; }
    }

    /// <summary>
    /// A tile set held by a frame, and the tile set array it belongs to.
    /// </summary>
    public class LayerData
    {
        public LayerData(Guid layerGuid, Guid parentLayerGuid)
        {
            LayerGuid = layerGuid;
            ParentLayerGuid = parentLayerGuid;
        }

        public Guid LayerGuid { get; private set; }

        public Guid ParentLayerGuid { get; private set; }
    }
}
