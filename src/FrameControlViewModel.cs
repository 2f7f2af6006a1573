/*
 * Keeps the frame editor in step with the selected layer. When a selection change makes an array
 * tomo frame current, the handler moves its PropertyChanged subscription to that frame, then
 * copies the frame's index from the frame data cache and its rotation into this view model.
 * Rotation flows both ways: rotation events from the subscribed frame update FrameRotation, and
 * every FrameRotation assignment writes the angle back onto the currently selected layer. The
 * lastSelectedFrame field is the state shared by these handlers.
 */
#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;

#endregion

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    /// <summary>
    /// View model for the frame control.
    /// </summary>
    public class FrameControlViewModel : ViewModelBase
    {
        private readonly ISelectionService selectionService;
        private readonly IArrayTomoLayerHelper arrayTomoHelper;
        private readonly ILayerDataCache<FrameParameters> frameDataCache;
        /// <summary>
        /// Holds the frame whose PropertyChanged handler was attached, so it can be detached before
        /// another frame is subscribed or when the selection stops being a frame.
        /// </summary>
        private IAnnotationLayer lastSelectedFrame;

        private bool isArrayTomoFrame;
        private int frameIndex;
        private Angle frameRotation;

        public bool IsArrayTomoFrame
        {
            get
            {
                return isArrayTomoFrame;
            }
            set
            {
                // The equality guard raises the notification only on a real change, so reselecting
                // a frame of the same type raises no IsArrayTomoFrame event.
                if (isArrayTomoFrame != value)
                {
                    isArrayTomoFrame = value;
                    OnPropertyChanged("IsArrayTomoFrame");
                }
            }
        }

        public int FrameIndex
        {
            get
            {
                return frameIndex;
            }
            set
            {
                if (frameIndex != value)
                {
                    frameIndex = value;
                    OnPropertyChanged("FrameIndex");
                }
            }
        }

        public Angle FrameRotation
        {
            get
            {
                return frameRotation;
            }
            // No equality check here, so every assignment writes back to the selected layer,
            // including the copy made in LayerSelectionChanged.
            set
            {
                frameRotation = value;
                TryUpdateSelectedFrame();
                OnPropertyChanged("FrameRotation");
            }
        }

        public FrameControlViewModel(
            IArrayTomoLayerHelper arrayTomoHelper,
            ISelectionService selectionService,
            ILayerDataCache<FrameParameters> frameDataCache)
        {
            this.arrayTomoHelper = arrayTomoHelper;
            this.selectionService = selectionService;
            this.selectionService.CurrentLayerChanged += LayerSelectionChanged;
            this.frameDataCache = frameDataCache;
        }

        private void LayerSelectionChanged(object sender, EventArgs e)
        {
            // This runs on every selection change. A selection that is not a frame clears the flag
            // and drops the earlier subscription.
            IsArrayTomoFrame = this.arrayTomoHelper.GetArrayTomoLayerType(this.selectionService.CurrentLayer) == ArrayTomoLayerType.Frame;
            if (this.IsArrayTomoFrame)
            {
                // Detaching first means that reselecting the same frame does not attach a second
                // handler to it.
                if (lastSelectedFrame != null)
                    lastSelectedFrame.PropertyChanged -= FrameOnPropertyChanged;
                
                lastSelectedFrame = this.selectionService.CurrentLayer as IAnnotationLayer;

                if (lastSelectedFrame != null)
                {
                    lastSelectedFrame.PropertyChanged += FrameOnPropertyChanged;
                    // The index is not read from the layer; it comes from the FrameParameters
                    // stored for this layer in the data cache.
                    FrameIndex = frameDataCache.GetParameters(lastSelectedFrame).FrameIndex;
                    FrameRotation = lastSelectedFrame.Rotation;
                }
            }
            else if (lastSelectedFrame != null)
                lastSelectedFrame.PropertyChanged -= FrameOnPropertyChanged;
        }

        private void FrameOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the "Rotation" property is mirrored; all other property changes on the frame
            // are ignored.
            if (e.PropertyName == "Rotation")
            {
                var frame = sender as IAnnotationLayer;
                if (frame != null)
                    FrameRotation = frame.Rotation;
            }
        }

        private void TryUpdateSelectedFrame()
        {
            // The write goes to whatever is currently selected, not to lastSelectedFrame, and any
            // IAnnotationLayer receives it.
            if (selectionService.CurrentLayer != null && selectionService.CurrentLayer is IAnnotationLayer)
            {
                var frame = selectionService.CurrentLayer as IAnnotationLayer;
                frame.Rotation = FrameRotation;
            }
        }
    }
}
