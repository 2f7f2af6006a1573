/*
 * Decides whether a rectangle dragged in the viewer lies wholly inside an existing
 * array-tomography frame, and turns the drag into either a new frame or a new tile set inside the
 * frame that holds it. The viewer's area-selection event triggers a containment test that sets
 * SelectionInFrame, and the project-changed event keeps ProjectLoaded current. Both create
 * commands read the same stored drag area from the viewer service. Frame and drag rectangles are
 * turned into corner points by rotating them twice, once for the stage rotation and once for their
 * own rotation. A drag counts as inside only when all four of its corners fall within the frame's
 * polygon.
 */
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Logging;
using Rendario.Applications.Perseus.Base.Types;
using System;
using System.Windows;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    public class MouseDragContextMenuViewModel : ViewModelBase
    {
        private readonly IViewerService viewerService;
        private readonly IMessageService messageService;
        private readonly ILayersManagerService layersManagerService;
        private readonly ITileLayerManager tileLayerManager;
        private readonly IAnnotationManager annotationManager;
        private readonly IArrayTomoLayerHelper arrayTomoHelper;
        private readonly IApplicationService applicationService;
        private readonly ISelectionService selectionService;
        /// <summary>
        /// Can be null; every read of the stage rotation checks this and uses zero degrees in its
        /// place.
        /// </summary>
        private readonly IMicroscopeManager microscopeManager;

        /// <summary>
        /// Created on first read and then reused, so bindings always get the same command instance.
        /// </summary>
        public RelayCommand NewArrayTileSetCommand
        {
            get
            {
                if (newArrayTileSetCommand == null)
                {
                    newArrayTileSetCommand = new RelayCommand(param => NewArrayTileSet());
                }
                return newArrayTileSetCommand;
            }
        }
        private RelayCommand newArrayTileSetCommand;

        public RelayCommand NewSampleArrayFrameCommand
        {
            get
            {
                if (newSampleArrayFrameCommand == null)
                {
                    newSampleArrayFrameCommand = new RelayCommand(param => NewSampleArrayFrame());
                }
                return newSampleArrayFrameCommand;
            }
        }
        private RelayCommand newSampleArrayFrameCommand;

        /// <summary>
        /// Raises a change notification only when the value really changes; it is set from the
        /// containment test after each drag.
        /// </summary>
        public bool SelectionInFrame
        {
            get
            {
                return selectionInFrame;
            }
            set
            {
                if (selectionInFrame != value)
                {
                    selectionInFrame = value;
                    OnPropertyChanged("SelectionInFrame");
                }
            }
        }
        bool selectionInFrame;

        /// <summary>
        /// Stays false from construction until the application raises its first project-changed
        /// event.
        /// </summary>
        public bool ProjectLoaded
        {
            get
            {
                return projectLoaded;
            }
            set
            {
                if (projectLoaded != value)
                {
                    projectLoaded = value;
                    OnPropertyChanged("ProjectLoaded");
                }
            }
        }
        bool projectLoaded;

        public MouseDragContextMenuViewModel(IArrayTomoLayerHelper arrayTomoHelper, IViewerService viewerService, IMessageService messageService, ILayersManagerService layersManagerService, ITileLayerManager tileLayerManager, IAnnotationManager annotationManager, IApplicationService applicationService, ISelectionService selectionService, IMicroscopeManager microscopeManager)
        {
            this.arrayTomoHelper = arrayTomoHelper;
            this.viewerService = viewerService;
            this.messageService = messageService;
            this.layersManagerService = layersManagerService;
            this.tileLayerManager = tileLayerManager;
            this.annotationManager = annotationManager;
            this.applicationService = applicationService;
            this.selectionService = selectionService;
            this.microscopeManager = microscopeManager;

            // Subscribing here is what feeds both flags; without these handlers neither
            // SelectionInFrame nor ProjectLoaded would ever change.
            viewerService.AreaSelectionMade += AreaSelectionMadeOnViewer;
            applicationService.CurrentProjectChanged += CurrentProjectChanged;
        }

        private void CurrentProjectChanged(object sender, EventArgs eventArgs)
        {
            ProjectLoaded = applicationService.CurrentProject != null;
        }

        private void AreaSelectionMadeOnViewer(object sender, EventArgs eventArgs)
        {
            try
            {
                // With no stored drag area the flag keeps its previous value rather than being
                // cleared.
                if (viewerService.ViewerSelectedDragArea != null)
                {
                    SelectionInFrame = GetFrameThatContainsSelection(viewerService.ViewerSelectedDragArea) != null;
                }
            }
            catch (Exception ex)
            {
                const string Message = "Error handling area selection changed in MouseDragContextMenuViewModel. Message: ";
                Log.WriteException(Message + ex.Message, "InternalError", "MouseDragContextMenuViewModel", ex);
                messageService.ShowError("Error handling area selection changed in MouseDragContextMenuViewModel. Exception: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Uses the frame that fully holds the current drag as the parent, makes a fresh tile array
        /// group under that frame's sample array group, then creates the tile set centred on the
        /// drag.
        /// </summary>
        private void NewArrayTileSet()
        {
            try
            {
                ViewerDragData data = this.viewerService.ViewerSelectedDragArea;
                IAnnotationLayer parentFrame = GetFrameThatContainsSelection(data);
                ILayerGroup sampleArrayGroup = arrayTomoHelper.GetSampleArrayGroup(parentFrame);
                ILayerGroup newTileArrayGroup = arrayTomoHelper.CreateTileArrayGroup(sampleArrayGroup);

                // The drag's X and Y are read as metres and become the tile set's centre; the
                // rotation component is copied from the parent frame's origin, so the tile set
                // takes the frame's R.
                Length xPosition = new Length(data.X, Length.LengthUnit.Meter);
                Length yPosition = new Length(data.Y, Length.LengthUnit.Meter);
                Position origin = new Position(xPosition, yPosition, null, parentFrame.Origin.R, null, null);

                ITileLayer newTile = arrayTomoHelper.CreateTilesetInFrame(newTileArrayGroup, parentFrame, origin, data.Width, data.Height, data.ViewerRotation, tileLayerManager);
                // A failed tile creation would leave an empty tile array group behind, so the
                // group is deleted again.
                if (newTile == null)
                {
                    layersManagerService.DeleteLayer(newTileArrayGroup);
                }
                else
                {
                    // The group is selected first and the tile set last, so the tile set is the
                    // final selection call.
                    selectionService.SelectLayer(newTileArrayGroup);
                    selectionService.SelectLayer(newTile);
                }
            }
            catch (Exception ex)
            {
                const string Message = "Error creating new tile set array in MouseDragContextMenuViewModel. Message: ";
                Log.WriteException(Message + ex.Message, "InternalError", "MouseDragContextMenuViewModel", ex);
                messageService.ShowError("Error creating new tile set array. Exception: " + ex.Message, "Error");
            }
        }

        private void NewSampleArrayFrame()
        {
            try
            {
                ViewerDragData data = this.viewerService.ViewerSelectedDragArea;
                // Throwing here sends the missing-drag case through the same log-and-show path as
                // every other failure.
                if (data == null)
                {
                    throw new Exception("Drag data not populated correctly");
                }

                // Every new frame gets its own new sample array group, and the frame itself goes
                // into that group's frame group.
                ILayerGroup sampleArrayGroup = arrayTomoHelper.CreateNewSampleArrayGroup();
                ILayerGroup frameGroup = arrayTomoHelper.GetFrameGroup(sampleArrayGroup);

                Length xPosition = new Length(data.X, Length.LengthUnit.Meter);
                Length yPosition = new Length(data.Y, Length.LengthUnit.Meter);
                // Set frame rotation to be always at the 0 rotation - no matter what the viewer says 
                Position origin = new Position(xPosition, yPosition, null, null, null, null);

                // The viewer rotation and the current stage rotation are passed to the frame
                // separately; a missing microscope manager or a null stage R both give zero
                // degrees.
                Angle rotation = data.ViewerRotation;
                Angle stageRotation = microscopeManager != null ? microscopeManager.CurrentStagePosition.R ?? Angle.FromDegrees(0) : Angle.FromDegrees(0);

                IAnnotationLayer newFrame = arrayTomoHelper.CreateFrameLayer(frameGroup, origin, data.Width, data.Height, rotation, stageRotation, annotationManager);
                
                selectionService.SelectLayer(newFrame);
            }
            catch (Exception ex)
            {
                const string Message = "Error creating new sample array frame. Message: ";
                Log.WriteException(Message + ex.Message, "InternalError", "MouseDragContextMenuViewModel", ex);
                messageService.ShowError("Error creating new sample array frame. Exception: " + ex.Message, "Error");
            }
        }
        
        /// <summary>
        /// Returns the first frame, in the order GetAllFrames yields them, whose polygon holds all
        /// four drag corners; returns null when there is no current project or no frame qualifies.
        /// </summary>
        private IAnnotationLayer GetFrameThatContainsSelection(ViewerDragData data)
        {
            if (applicationService.CurrentProject == null)
            {
                return null;
            }

            IEnumerable<IAnnotationLayer> allFrames = arrayTomoHelper.GetAllFrames();
            foreach (IAnnotationLayer frame in allFrames)
            {
                // The drag was made under the current stage rotation, whereas each frame uses the
                // stage rotation stored with it.
                Angle stageRotation = microscopeManager != null ? microscopeManager.CurrentStagePosition.R ?? Angle.FromDegrees(0) : Angle.FromDegrees(0);
                
                Position[] frameBoundingBox = AdjustRectangleForRotations(
                    frame.Origin, frame.Width, frame.Height, frame.StageRotation, frame.Rotation);

                // The drag rectangle is described by its centre in metres, just as a frame is
                // described by its origin.
                Position dragCenter = new Position(Length.FromMeters(data.X), Length.FromMeters(data.Y), null, null, null, null);
                Position[] dragBoundingBox = AdjustRectangleForRotations(
                    dragCenter, data.Width, data.Height, stageRotation, data.ViewerRotation);
                
                // Corners keep the order top-left, top-right, bottom-right, bottom-left that
                // AdjustRectangleForRotations produces.
                Point[] frameAnnotationPoints =
                {
                    GetPointFromPosition(frameBoundingBox[0]), 
                    GetPointFromPosition(frameBoundingBox[1]),
                    GetPointFromPosition(frameBoundingBox[2]), 
                    GetPointFromPosition(frameBoundingBox[3])
                };
                // The corner array is passed to the frame's own Transform and then used as the
                // frame's polygon.
                frame.Transform.Transform(frameAnnotationPoints);

                // Each drag corner is tested as a one-point polygon against the frame polygon,
                // which amounts to a point-in-frame test.
                bool isTopLeftDragPointIntersecting = Utilities.ArePolygonsIntersecting(frameAnnotationPoints, new[] { GetPointFromPosition(dragBoundingBox[0]) });
                bool isTopRightDragPointIntersecting = Utilities.ArePolygonsIntersecting(frameAnnotationPoints, new[] { GetPointFromPosition(dragBoundingBox[1]) });
                bool isBottomRightDragPointIntersecting = Utilities.ArePolygonsIntersecting(frameAnnotationPoints, new[] { GetPointFromPosition(dragBoundingBox[2]) });
                bool isBottomLeftDragPointIntersecting = Utilities.ArePolygonsIntersecting(frameAnnotationPoints, new[] { GetPointFromPosition(dragBoundingBox[3]) });

                // All four must hold; a drag that only overlaps the frame edge leaves this frame
                // and moves on to the next one.
                if (isTopLeftDragPointIntersecting && isTopRightDragPointIntersecting
                    && isBottomRightDragPointIntersecting && isBottomLeftDragPointIntersecting)
                {
                    return frame;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the four corners of a rectangle centred on rectangleOrigin, turns them by
        /// stageRotation about the zero point, then turns them by compucentricRotation about the
        /// centre as moved by the first turn. For example, centre (10, 20), width 4 and height 6
        /// give corners (8, 23), (12, 23), (12, 17), (8, 17) before rotation.
        /// </summary>
        private Position[] AdjustRectangleForRotations(
            Position rectangleOrigin, Length rectangleWidth, Length rectangleHeight, 
            Angle stageRotation, Angle compucentricRotation)
        {
            Position originPoint = new Position(Length.FromMicrometers(0), Length.FromMicrometers(0), null, null, null, null);

            // Half the width and half the height are taken to each side of the origin, so the
            // origin is the rectangle's centre and not a corner.
            Length minX = (Length)rectangleOrigin.X - rectangleWidth / 2;
            Length maxX = (Length)rectangleOrigin.X + rectangleWidth / 2;
            Length maxY = (Length)rectangleOrigin.Y + rectangleHeight / 2;
            Length minY = (Length)rectangleOrigin.Y - rectangleHeight / 2;

            // Top-left, top-right, bottom-right, bottom-left, with larger Y at the top.
            Position[] boundingBoxPositions =
            {
                new Position(minX, maxY, null, null, null, null),
                new Position(maxX, maxY, null, null, null, null),
                new Position(maxX, minY, null, null, null, null),
                new Position(minX, minY, null, null, null, null)
            };

            // The centre goes through the same stage turn as the corners, so the second turn
            // pivots on the rectangle's own centre rather than on its unmoved origin.
            Position rotatedMovementPosition = arrayTomoHelper.AdjustPostionForRotation(stageRotation, rectangleOrigin, originPoint);

            Position[] positionsRotatedByStageRotation = AdjustPositionsByRotation(boundingBoxPositions, originPoint, stageRotation);

            Position[] positionsRotatedByCompucentricRotation = AdjustPositionsByRotation(positionsRotatedByStageRotation, rotatedMovementPosition, compucentricRotation);

            return positionsRotatedByCompucentricRotation;
        }

        /// <summary>
        /// Returns a new array of the same length; the input positions are left in place and each
        /// one is mapped by the helper about the given pivot.
        /// </summary>
        private Position[] AdjustPositionsByRotation(
            Position[] positionsToAdjust,
            Position rotationPoint,
            Angle rotation)
        {
            Position[] rotatedPositions = new Position[positionsToAdjust.Length];

            for(int pointIndex = 0; pointIndex < positionsToAdjust.Length; ++pointIndex)
            {
                rotatedPositions[pointIndex] = arrayTomoHelper.AdjustPostionForRotation(
                    rotation,
                    positionsToAdjust[pointIndex],
                    rotationPoint);
            }

            return rotatedPositions;
        }
        
        /// <summary>
        /// Reads X and Y as metres, which matches the metre coordinates used for both frame and
        /// drag; a position without X or Y fails when Value is read.
        /// </summary>
        private Point GetPointFromPosition(Position position)
        {
            return new Point(position.X.Value.Meters, position.Y.Value.Meters);
        }
    }
}
