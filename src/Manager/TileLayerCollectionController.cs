using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// Keeps the tile sets of one tile set array alike. With TilesetsInAllFrames an edit of one
    /// controlled tile set's settings is copied to the others; with SelectedTilesetOnly nothing is
    /// copied. Setting ChangeMode wires the subscriptions for the layers controlled at that time.
    /// </summary>
    public class TileLayerCollectionController
    {
        private readonly IArrayTomoLayerHelper arrayTomoHelper;
        private readonly ITileLayerCreationService tileLayerCreationService;
        private List<ITileLayer> controlledLayers = new List<ITileLayer>();
        private ApplyChangesOption changeMode;
        private bool copying;

        public TileLayerCollectionController(IArrayTomoLayerHelper arrayTomoHelper, ITileLayerCreationService tileLayerCreationService)
        {
            this.arrayTomoHelper = arrayTomoHelper;
            this.tileLayerCreationService = tileLayerCreationService;
        }

        public ApplyChangesOption ChangeMode
        {
            get
            {
                return changeMode;
            }
            set
            {
                changeMode = value;
                foreach (ITileLayer layer in controlledLayers)
                {
                    layer.PropertyChanged -= TileLayerPropertyChanged;
                    if (changeMode == ApplyChangesOption.TilesetsInAllFrames)
                        layer.PropertyChanged += TileLayerPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Swaps the controlled tile sets; the old ones are no longer listened to.
        /// </summary>
        public void UpdateLayersToControl(List<ITileLayer> tileLayers)
        {
            foreach (ITileLayer layer in controlledLayers)
                layer.PropertyChanged -= TileLayerPropertyChanged;
            controlledLayers = tileLayers.Where(layer => arrayTomoHelper.GetArrayTomoLayerType(layer) == ArrayTomoLayerType.TileSetLayer).ToList();
        }

        private void TileLayerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (copying)
                return;
            copying = true;
            try
            {
                foreach (ITileLayer layer in controlledLayers.Where(layer => layer != sender))
                    tileLayerCreationService.CopySettings((ITileLayer)sender, layer);
            }
            finally
            {
                copying = false;
            }
        }
    }
}
