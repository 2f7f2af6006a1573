#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Logging;
using IAnnotationManager=Rendario.Applications.Perseus.Plugin.Interfaces.IAnnotationManager;

#endregion

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    /// <summary>
    /// View model for the frame collection control.
    /// </summary>
    public class FrameCollectionControlViewModel : ViewModelBase
    {
        private readonly ISelectionService selectionService;
        private readonly IAnnotationManager annotationManager;
        private readonly IMessageService messageService;
        private readonly IArrayTomoLayerHelper arrayTomoHelper;
        private readonly IMicroscopeManager microscopeManager;

        private RelayCommand addFrameCommand;
        private bool frameGroupSelected;
        private bool useRotationalExtrapolation;
        private bool snapToNewFrame;

        public RelayCommand AddFrameCommand
        {
            get
            {
                // The command is built on first read and then reused, so every binding shares one
                // instance.
                return addFrameCommand ?? (addFrameCommand = new RelayCommand(param => AddFrame()));
            }
        }

        public bool FrameGroupSelected
        {
            get
            {
                return frameGroupSelected;
            }
            set
            {
                frameGroupSelected = value;
                OnPropertyChanged("FrameGroupSelected");
            }
        }

        public bool UseRotationalExtrapolation
        {
            get
            {
                return useRotationalExtrapolation;
            }
            set
            {
                useRotationalExtrapolation = value;
                OnPropertyChanged("UseRotationalExtrapolation");
            }
        }

        public bool SnapToNewFrame
        {
            get
            {
                return snapToNewFrame;
            }
            set
            {
                snapToNewFrame = value;
                OnPropertyChanged("SnapToNewFrame");
            }
        }

        public FrameCollectionControlViewModel(
            IArrayTomoLayerHelper arrayTomoHelper,
            ISelectionService selectionService,
            IAnnotationManager annotationManager,
            IMessageService messageService,
            IMicroscopeManager microscopeManager)
        {
            this.arrayTomoHelper = arrayTomoHelper;
            this.selectionService = selectionService;
            this.annotationManager = annotationManager;
            this.messageService = messageService;
            this.microscopeManager = microscopeManager;
            selectionService.CurrentLayerChanged += SelectedLayerChanged;
            // Rotational extrapolation is on by default; snapping to the new frame starts off.
            UseRotationalExtrapolation = true;
        }

        private void SelectedLayerChanged(object sender, EventArgs eventArgs)
        {
            CheckIfFrameGroupSelected();
        }

        private void CheckIfFrameGroupSelected()
        {
            if (selectionService.CurrentLayer == null)
            {
                FrameGroupSelected = false;
                return;
            }

            // True for both the group and any frame in it, so selecting a single frame still lets
            // frames be added to its group.
            FrameGroupSelected = arrayTomoHelper.GetArrayTomoLayerType(selectionService.CurrentLayer) == ArrayTomoLayerType.FrameGroup
                || arrayTomoHelper.GetArrayTomoLayerType(selectionService.CurrentLayer) == ArrayTomoLayerType.Frame;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This handles general exceptions where we don't have intimate knowledge of potential exceptions that might arise.")]
        private void AddFrame()
        {
            try
            {
                var parent = selectionService.CurrentLayer;
                // A selection outside this plugin does nothing, with no message shown.
                if (arrayTomoHelper.IsLayerFromArrayTomo(parent))
                {
                    var frameGroup = arrayTomoHelper.GetFrameGroup(parent);
                    if (frameGroup != null)
                    {
                        // An empty group starts the first frame at the origin, unrotated, 100 by
                        // 50 micrometres, and then offsets it slightly.
                        Length width = new Length(0, Length.LengthUnit.Micrometer);
                        Length height = new Length(0, Length.LengthUnit.Micrometer);
                        Position newPosition = new Position(width, height, null, null, null, null);
                        Angle newRotation = Angle.FromDegrees(0.0);
                        Length frameWidth = new Length(100, Length.LengthUnit.Micrometer);
                        Length frameHeight = new Length(50, Length.LengthUnit.Micrometer);

                        IAnnotationLayer lastFrame = null;
                        if (frameGroup.Layers.Count > 0)
                        {
                            // Only the last one to three layers are read, so they must all be
                            // IAnnotationLayer; any other type stops the add with an error.
                            lastFrame = frameGroup.Layers.Last() as IAnnotationLayer;
                            if(lastFrame == null)
                                throw new Exception("Invalid layer type in the Frame group.");
                            // The new frame inherits the last frame's size and rotation; only its
                            // position and sometimes its rotation are extrapolated.
                            newPosition = lastFrame.Origin;
                            Angle lastRotation = lastFrame.Rotation;
                            newRotation = lastRotation;
                            frameWidth = lastFrame.Width;
                            frameHeight = lastFrame.Height;

                            if (frameGroup.Layers.Count > 1)
                            {
                                var prevFrame = frameGroup.Layers[frameGroup.Layers.Count-2] as IAnnotationLayer;
                                if (prevFrame == null)
                                    throw new Exception("Invalid layer type in the Frame group.");

                                // The step from the second-last frame to the last frame is
                                // repeated once. For example, origins at 0 and 120 micrometres
                                // give the new frame 240.
                                Length? r2l1deltaX = newPosition.X - prevFrame.Origin.X;
                                Length? r2l1deltaY = newPosition.Y - prevFrame.Origin.Y;
                                Angle r2l1rotationDelta = lastRotation - prevFrame.Rotation;
                                // Rotation steps smaller than this in either direction count as
                                // zero, so float noise does not start the rotated path.
                                double roundoff = 1e-15;
                                // When the rotation changes between frames, the next rotation
                                // continues the same step. For example, 10 then 12 degrees gives
                                // 14.
                                if (UseRotationalExtrapolation && (r2l1rotationDelta.Degrees >= roundoff || r2l1rotationDelta.Degrees <= -roundoff))
                                {
                                    // Special fixes to handle rotated frames:
                                    // Rotate predicted point back by r2-r1 to see where it lies w/o rotation,
                                    // Rotate predicted point by r2 to see where it will be trimmed when rotated.
                                    newRotation = lastRotation + r2l1rotationDelta;
                                    Matrix matrix = Matrix.Identity;

                                    //start by figuring out where the boundaries in the prev (second last) frame are when transformed to the absolute coordinate system
                                    //we only need to project one dimension, since we are pivoting about the center of the frames
                                    var firstFrameLayer = frameGroup.Layers[0] as IAnnotationLayer;
                                    // These two read the first and second layers of the group, not
                                    // the two most recent ones, so they only pick the axis to use.
                                    var secondFrameLayer = frameGroup.Layers[1] as IAnnotationLayer;

                                    // assuming the stage x/y abs coordinates should be within stage limits but the frame corners might not be, need to convert using X/Y instead of width height if the stage area is primary rotated to certain degrees.
                                    Point sndlf_rotated_boundary_first;
                                    Point sndlf_rotated_boundary_second;
                                    Point lf_rotated_boundary_first;
                                    Point lf_rotated_boundary_second;
                                    // The axis along which the frames advance decides the edge to
                                    // intersect. If X is the larger step, the edge runs along the
                                    // frame height; otherwise it runs along the frame width.
                                    if (Math.Abs(secondFrameLayer.Origin.X.Value.Micrometers - firstFrameLayer.Origin.X.Value.Micrometers) > Math.Abs(secondFrameLayer.Origin.Y.Value.Micrometers - firstFrameLayer.Origin.Y.Value.Micrometers))
                                    {
                                        // stage is rotated so use Y instead of height
                                        sndlf_rotated_boundary_first = new Point(prevFrame.Origin.X.Value.Micrometers, prevFrame.Origin.Y.Value.Micrometers - frameHeight.Micrometers / 2);
                                        sndlf_rotated_boundary_second = new Point(prevFrame.Origin.X.Value.Micrometers, prevFrame.Origin.Y.Value.Micrometers + frameHeight.Micrometers / 2);
                                        lf_rotated_boundary_first = new Point(newPosition.X.Value.Micrometers, newPosition.Y.Value.Micrometers - frameHeight.Micrometers / 2);
                                        lf_rotated_boundary_second = new Point(newPosition.X.Value.Micrometers, newPosition.Y.Value.Micrometers + frameHeight.Micrometers / 2);
                                    }
                                    else
                                    {
                                        // on frame is straight so use width for x values
                                        sndlf_rotated_boundary_first = new Point(prevFrame.Origin.X.Value.Micrometers - frameWidth.Micrometers / 2, prevFrame.Origin.Y.Value.Micrometers);
                                        sndlf_rotated_boundary_second = new Point(prevFrame.Origin.X.Value.Micrometers + frameWidth.Micrometers / 2, prevFrame.Origin.Y.Value.Micrometers);
                                        lf_rotated_boundary_first = new Point(newPosition.X.Value.Micrometers - frameWidth.Micrometers / 2, newPosition.Y.Value.Micrometers);
                                        lf_rotated_boundary_second = new Point(newPosition.X.Value.Micrometers + frameWidth.Micrometers / 2, newPosition.Y.Value.Micrometers);
                                    }

                                    // Code to rotate at a point - use for both the boundary points - One frame has not been rotated matrix style, so do the matrix style rotation here
                                    matrix = Matrix.Identity;
                                    // WPF Matrix.RotateAt takes degrees and turns each edge point
                                    // about its own frame centre by that frame's rotation.
                                    matrix.RotateAt(prevFrame.Rotation.Degrees, prevFrame.Origin.X.Value.Micrometers, prevFrame.Origin.Y.Value.Micrometers);
                                    sndlf_rotated_boundary_first = matrix.Transform(sndlf_rotated_boundary_first);
                                    sndlf_rotated_boundary_second = matrix.Transform(sndlf_rotated_boundary_second);

                                    matrix = Matrix.Identity;
                                    matrix.RotateAt(lastFrame.Rotation.Degrees, newPosition.X.Value.Micrometers, newPosition.Y.Value.Micrometers);// rotate the lastFrame by its angle
                                    lf_rotated_boundary_first = matrix.Transform(lf_rotated_boundary_first);
                                    lf_rotated_boundary_second = matrix.Transform(lf_rotated_boundary_second);

                                    //next, calculate the intersection to find out where the edge (of the projected last frame) is now
                                    //using the parametric formulas of lines to solve the intersection

                                    Point commonPoint = FindIntersectionOf2Lines(sndlf_rotated_boundary_first, sndlf_rotated_boundary_second,
                                        lf_rotated_boundary_first, lf_rotated_boundary_second);

                                    //finally, calculate the relative delta 
                                    //this time we are rotating with the newFrameToBe, rotation = the relative delta we want
                                    double posX = newPosition.X.Value.Micrometers;
                                    double posY = newPosition.Y.Value.Micrometers;
                                    matrix = Matrix.Identity;
                                    // Turning the last origin about the pivot by the rotation step
                                    // gives the new offset. This replaces the straight-line delta
                                    // from above.
                                    matrix.RotateAt(r2l1rotationDelta.Degrees, commonPoint.X, commonPoint.Y);

                                    Point oldOrigin = new Point(posX, posY);
                                    oldOrigin = matrix.Transform(oldOrigin);

                                    r2l1deltaX = new Length(oldOrigin.X, Length.LengthUnit.Micrometer) - new Length(posX, Length.LengthUnit.Micrometer);
                                    r2l1deltaY = new Length(oldOrigin.Y, Length.LengthUnit.Micrometer) - new Length(posY, Length.LengthUnit.Micrometer);
                                }

                                // With three or more frames, the last step is checked against the
                                // one before it to catch a jump that is too large.
                                if (frameGroup.Layers.Count > 2)
                                {
                                    var thirdLastFrame = frameGroup.Layers[frameGroup.Layers.Count-3] as IAnnotationLayer;
                                    if (thirdLastFrame == null)
                                        throw new Exception("Invalid layer type in the Frame group.");

                                    // The larger axis of the earlier step decides which component
                                    // of the new step is compared.
                                    double prevDistanceX = Math.Abs(prevFrame.Origin.X.Value.Micrometers - thirdLastFrame.Origin.X.Value.Micrometers);
                                    double prevDistanceY = Math.Abs(prevFrame.Origin.Y.Value.Micrometers - thirdLastFrame.Origin.Y.Value.Micrometers);
                                    // check if overlapping is happening, if so, just apply the xy offset
                                    int overlappingDistanceMultiplier = 3;// included a distance metric to avoid rewriting the code for this fix later. this is right now the previous frame distance [center to center] times 3, which is pretty reasonable in this context.
                                    bool isOverlapping = false;
                                    // If the new step is more than three times the earlier one on
                                    // that axis, the extrapolation is dropped. For example, an
                                    // earlier step of 100 allows at most 300.
                                    if (prevDistanceX > prevDistanceY)
                                        isOverlapping = (Math.Abs(r2l1deltaX.Value.Micrometers) > prevDistanceX * overlappingDistanceMultiplier);
                                    else
                                        isOverlapping = (Math.Abs(r2l1deltaY.Value.Micrometers) > prevDistanceY * overlappingDistanceMultiplier);
                                    if (isOverlapping)
                                    {
                                        // In that case the new frame only gets the small diagonal
                                        // offset from the last frame and keeps the last rotation.
                                        newPosition = ApplySmallXYOffset(newPosition, frameWidth, frameHeight);
                                        newRotation = lastRotation;
                                    }
                                    else
                                        newPosition = new Position(newPosition.X + r2l1deltaX, newPosition.Y + r2l1deltaY, newPosition.Z, newPosition.R, newPosition.AT, newPosition.BT);
                                }
                                else
                                    newPosition = new Position(newPosition.X + r2l1deltaX, newPosition.Y + r2l1deltaY, newPosition.Z, newPosition.R, newPosition.AT, newPosition.BT);
                            }
                            else
                            {
                                // wiggle each new frame by a tiny amount, works around bug in Rx shinyscope causing ghost tiles to appear
                                // true fix is to avoid exact duplication of positions, which is from partial stage moves being inaccurate if very small
                                newPosition = ApplySmallXYOffset(newPosition, frameWidth, frameHeight);
                            }
                        }
                        else
                        {
                            // wiggle each new frame by a tiny amount, works around bug in Rx shinyscope causing ghost tiles to appear
                            // true fix is to avoid exact duplication of positions, which is from partial stage moves being inaccurate if very small
                            newPosition = ApplySmallXYOffset(newPosition, frameWidth, frameHeight);
                        }

                        // make sure new angle is in [0,360]
                        newRotation = arrayTomoHelper.NormalizeAngleTo360(newRotation);

                        // The current stage rotation is passed on when it is known; otherwise 0
                        // degrees is used.
                        Angle snapRotation = (microscopeManager != null && microscopeManager.CurrentStagePosition.R != null)
                            ? microscopeManager.CurrentStagePosition.R.Value
                            : Angle.FromDegrees(0.0);

                        var frame = arrayTomoHelper.CreateFrameLayer(frameGroup, newPosition, frameWidth, frameHeight, newRotation, snapRotation, annotationManager);
                        // Selecting the new frame raises CurrentLayerChanged, so
                        // FrameGroupSelected is re-evaluated before the explicit check below.
                        selectionService.SelectLayer(frame);

                        if (SnapToNewFrame)
                        {
                            // The first frame of a group has no earlier frame, so null is passed;
                            // centring on the new frame does not read it.
                            var previousFrame = frameGroup.Layers.ElementAtOrDefault(frameGroup.Layers.IndexOf(frame) - 1) as IAnnotationLayer;
                            arrayTomoHelper.MoveViewToFrame(previousFrame, frame, true);
                        }

                        CheckIfFrameGroupSelected();
                    }
                    else
                        throw new Exception("Missing Frame Group. Cannot create a frame.");
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and also shown to the user, so adding a frame never
                // throws to the caller.
                Log.WriteException("Error occurred while adding a frame. Message: " + ex.Message, Log.ErrorCategory.InternalError, "FrameCollectionControlViewModel", ex);
                messageService.ShowError("Error occurred while adding a frame. Exception: " + ex.Message, "Error Adding Frame");
            }
        }

        /// <summary>
        /// Find the intersection point of two lines, just uses the calculation to get its parametric equation and then solves it using matrix calcs.
        /// </summary>
        /// <param name="line1p1"></param>
        /// <param name="line1p2"></param>
        /// <param name="line2p1"></param>
        /// <param name="line2p2"></param>
        /// <returns></returns>
        private Point FindIntersectionOf2Lines(Point line1p1, Point line1p2, Point line2p1, Point line2p2)
        {
            //line segment 1 (A-B)      line segment 2 (C-D)
            //      A                          C
            //       \                          \
            //        \                          \
            //         B                          D
            var A = line1p2.Y - line1p1.Y;
            var B = line1p1.X - line1p2.X;
            var C = A * line1p1.X + B * line1p1.Y;

            var D = line2p2.Y - line2p1.Y;
            var E = line2p1.X - line2p2.X;
            var F = D * line2p1.X + E * line2p1.Y;

            double det = A * E - D * B;
            double x0 = (E * C - B * F) / det;
            double y0 = (A * F - D * C) / det;

            return new Point(x0, y0);
        }

        /// <summary>
        /// Shifts right by 10% of the width and down the Y axis by 10% of the height. For example,
        /// a 100 by 50 frame moves by +10 and -5 micrometres.
        /// </summary>
        private Position ApplySmallXYOffset(Position position, Length width, Length height)
        {
            double magicFactor = .1; //Magic fudge factor
            Length xDelta = width * magicFactor;
            Length yDelta = height * magicFactor;

            Length? newX = position.X + xDelta;
            Length? newY = position.Y - yDelta;

            return new Position(newX, newY, position.Z, position.R, position.AT, position.BT);
        }
    }
}
