/*
 * Steps the viewer from one array-tomography frame to the previous or next frame in the same
 * parent group, and enables those moves from the current selection. Each change of the selected
 * layer recomputes ArrayTomoItemSelected and the two movement limits from the frame's index in its
 * group. A selected tile set is handled through the frame that holds it. The two commands share
 * GotoSpot, which moves the view and then selects the target frame.
 */
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Logging;
using System;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    public class MoveViewControlViewModel : ViewModelBase
    {
        private readonly ISelectionService selectionService;
        private readonly IArrayTomoLayerHelper arrayTomoHelper;
        private readonly ILayersManagerService layersManagerService;
        private readonly IMessageService messageService;

        /// <summary>
        /// Created lazily on first read and reused from then on.
        /// </summary>
        public RelayCommand GotoPreviousSpotCommand
        {
            get
            {
                if (gotoPreviousSpotCommand == null)
                {
                    gotoPreviousSpotCommand = new RelayCommand(o => GotoPreviousSpot());
                }
                return gotoPreviousSpotCommand;
            }
        }
        private RelayCommand gotoPreviousSpotCommand;

        public RelayCommand GotoNextSpotCommand
        {
            get
            {
                if (gotoNextSpotCommand == null)
                {
                    gotoNextSpotCommand = new RelayCommand(o => GotoNextSpot());
                }
                return gotoNextSpotCommand;
            }
        }
        private RelayCommand gotoNextSpotCommand;

        public bool ArrayTomoItemSelected
        {
            get
            {
                return arrayTomoItemSelected;
            }
            set
            {
                if (arrayTomoItemSelected != value)
                {
                    arrayTomoItemSelected = value;
                    OnPropertyChanged("ArrayTomoItemSelected");
                }
            }
        }
        bool arrayTomoItemSelected;

        /// <summary>
        /// The getter also requires an array-tomography selection, so the stored limit can be true
        /// while the property reads false.
        /// </summary>
        public bool CanMoveForward
        {
            get
            {
                return canMoveForward && ArrayTomoItemSelected;
            }
            set
            {
                if (canMoveForward != value)
                {
                    canMoveForward = value;
                    OnPropertyChanged("CanMoveForward");
                }
            }
        }
        bool canMoveForward;

        public bool CanMoveBack
        {
            get
            {
                return canMoveBack && ArrayTomoItemSelected;
            }
            set
            {
                if (canMoveBack != value)
                {
                    canMoveBack = value;
                    OnPropertyChanged("CanMoveBack");
                }
            }
        }
        bool canMoveBack;

        public MoveViewControlViewModel(ISelectionService selectionService, IArrayTomoLayerHelper arrayTomoHelper, ILayersManagerService layersManagerService, IMessageService messageService)
        {
            this.selectionService = selectionService;
            this.arrayTomoHelper = arrayTomoHelper;
            this.layersManagerService = layersManagerService;
            this.messageService = messageService;

            // Limits are only recomputed when the selection service reports a layer change; until
            // then both limits and the selection flag are false.
            this.selectionService.CurrentLayerChanged += SelectedLayerChanged;
        }

        /// <summary>
        /// Recomputes the selection flag and both limits from the newly current layer; layers that
        /// are neither frames nor tile sets, and any non-array-tomography selection, turn both
        /// moves off.
        /// </summary>
        private void SelectedLayerChanged(object sender, EventArgs eventArgs)
        {
            ILayer currentLayer = selectionService.CurrentLayer;
            this.ArrayTomoItemSelected = currentLayer != null && arrayTomoHelper.IsLayerFromArrayTomo(currentLayer);

            if (ArrayTomoItemSelected)
            {
                if (currentLayer is IAnnotationLayer)
                {
                    IAnnotationLayer frame = currentLayer as IAnnotationLayer;
                    ILayerGroup parentGroup = layersManagerService.FindParent(frame.Guid);
                    // With three frames in the group, index 0 gives back false and forward true,
                    // index 1 gives both true, and index 2 gives back true and forward false.
                    int layerIndex = parentGroup.Layers.IndexOf(frame);
                    CanMoveBack = layerIndex != 0;
                    CanMoveForward = layerIndex != parentGroup.Layers.Count - 1;
                }
                else if (currentLayer is ITileLayer)
                {
                    ITileLayer tile = currentLayer as ITileLayer;
                    // GotoSpot steps from the frame that holds the tile set, so the limits are that
                    // frame's place in the frame group, not the tile set's place in its array.
                    ILayerGroup parentGroup = arrayTomoHelper.GetFrameGroup(tile);
                    int tileIndex = parentGroup.Layers.IndexOf(arrayTomoHelper.FindFrameThatHasTileLayer(tile));
                    CanMoveBack = tileIndex != 0;
                    CanMoveForward = tileIndex != parentGroup.Layers.Count - 1;
                }
                else
                {
                    CanMoveBack = false;
                    CanMoveForward = false;
                }
            }
            else
            {
                CanMoveBack = false;
                CanMoveForward = false;
            }
        }

        private void GotoPreviousSpot()
        {
            try
            {
                // Does nothing unless an array-tomography layer is selected; errors are logged
                // with the full exception text and shown without being rethrown.
                if (ArrayTomoItemSelected)
                {
                    ILayer layer = selectionService.CurrentLayer;
                    GotoSpot(false, layer);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "Error occurred while trying to move the view to the previous spot.\n Message: " + ex.Message;
                Log.WriteException(ex.ToString(), "InternalError", "MoveViewControlViewModel", ex);
                messageService.ShowError(errorMessage, "Error");
            }
        }

        private void GotoNextSpot()
        {
            try
            {
                if (ArrayTomoItemSelected)
                {
                    ILayer layer = selectionService.CurrentLayer;
                    GotoSpot(true, layer);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "Error occurred while trying to move the view to the next spot.\n Message: " + ex.Message;
                Log.WriteException(ex.ToString(), "InternalError", "MoveViewControlViewModel", ex);
                messageService.ShowError(errorMessage, "Error");
            }
        }

        /// <summary>
        /// Finds the frame to start from, takes its index in its parent group, offsets it by plus
        /// or minus one, and moves the view from the current frame to the frame at that index. For
        /// example, from index 1 a forward step targets index 2 and a back step targets index 0.
        /// </summary>
        private void GotoSpot(bool forward, ILayer layer)
        {
            int indexOffset = forward ? 1 : -1;
            IAnnotationLayer currentFrame;
            // A tile set is not itself in the frame group, so its holding frame is used as the
            // place to step from.
            if (layer is ITileLayer)
            {
                ITileLayer currentTile = layer as ITileLayer;
                currentFrame = arrayTomoHelper.FindFrameThatHasTileLayer(currentTile);
            }
            else
            {
                //frame is already selected
                currentFrame = layer as IAnnotationLayer;                
            }
            ILayerGroup parentGroup = layersManagerService.FindParent(currentFrame.Guid);
            int currentFrameIndex = parentGroup.Layers.IndexOf(currentFrame);
            int newFrameIndex = currentFrameIndex + indexOffset;
            // The index is not checked against the group's bounds here; the CanMoveBack and
            // CanMoveForward limits are what keep the commands within them.
            IAnnotationLayer frameToGoto = (IAnnotationLayer)parentGroup.Layers[newFrameIndex];
            // Both the old and the new frame are passed, and the current frame is worked out
            // before the selection changes.
            arrayTomoHelper.MoveViewToFrame(currentFrame, frameToGoto, false);
            selectionService.SelectLayer(frameToGoto);
        }
    }
}
