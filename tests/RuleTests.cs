/*
 * Tests the ArrayTomo plugin by building sample arrays, frames and tile set arrays, then checking
 * positions, view moves, slider ranges, drag checks and error messages. Most tests work through a
 * new Host each time, so no layer state carries from one test to the next. The last two tests call
 * ArrayTomoLayerHelper directly on a bare LayersManagerService. Where a slider change adds or
 * drops tile layers, the test polls with WaitFor until the layer count matches instead of
 * asserting at once.
 */
using System;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests
{
    /// <summary>The rules that the jobs rest on, with numbers worked out by hand.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Frames of 100 by 50 µm, given as x, y, rotation each. Rotated: the edges meet at (0, 0),
        /// so the last centre (100, 0) turned 90° about it gives (0, 100). Overlap: a step of 90
        /// after one of 10 is over three times as long, so the new frame gets the small offset.
        /// </summary>
        [Theory]
        [InlineData(new double[] { 0, 0, 0, 100, 0, 0, 200, 0, 0 }, true, 300, 0, 0)]
        [InlineData(new double[] { 0, 0, 0, 100, 0, 90 }, true, 0, 100, 180)]
        [InlineData(new double[] { 0, 0, 0, 100, 0, 90 }, false, 200, 0, 90)]
        [InlineData(new double[] { 0, 0, 0, 10, 0, 0, 100, 0, 0 }, true, 110, -5, 0)]
        [InlineData(new double[] { 0, 0, 0, 100, 0, -90 }, false, 200, 0, 270)]
        public void AddFrameExtrapolatesFromTheLastFrames(double[] frames, bool rotational, double x, double y, double rotation)
        {
            // The first triple sets up the frame from NewSampleArray and later triples come from
            // AddFrame, so the position that AddFrame works out during setup is always replaced by
            // the given origin and rotation.
            var host = new Host();
            var frame = host.NewSampleArray(100, 50);
            for (int i = 0; i < frames.Length; i += 3)
            {
                frame = i == 0 ? frame : host.AddFrame();
                frame.Origin = Host.At(frames[i], frames[i + 1]);
                frame.Rotation = Angle.FromDegrees(frames[i + 2]);
            }
            // The mode is set only after setup, so it governs just the AddFrame below. Without
            // rotation the last step is carried on and the last rotation is kept in 0–360, so the
            // -90 row gives (200, 0) at 270.
            host.Plugin.FrameCollectionControlViewModel.UseRotationalExtrapolation = rotational;

            var added = host.AddFrame();
            // Compared to six decimal places, so rounding in the angle maths does not fail the
            // test.
            Assert.Equal(x, added.Origin.X.Value.Micrometers, 6);
            Assert.Equal(y, added.Origin.Y.Value.Micrometers, 6);
            Assert.Equal(rotation, added.Rotation.Degrees, 6);
        }

        [Fact]
        public void ViewSnapsToANewFrameAndKeepsItsTurnedOffsetWhenStepping()
        {
            var host = new Host();
            var first = host.NewSampleArray(100, 50);
            host.Plugin.FrameCollectionControlViewModel.SnapToNewFrame = true;
            var second = host.AddFrame();
            // With one 100 by 50 frame at (0, 0), the new frame's centre is (10, -5), and the view
            // snaps to it.
            Assert.Equal(10, host.Viewer.ViewCenter.X.Value.Micrometers, 6);
            Assert.Equal(-5, host.Viewer.ViewCenter.Y.Value.Micrometers, 6);

            // The view sits 10 µm right of the first frame. Stepping on turns that offset by the
            // second frame's 90°, counter-clockwise, to (0, 10). Added to (10, -5), this gives
            // (10, 5) at 90°.
            second.Rotation = Angle.FromDegrees(90);
            host.Selection.SelectLayer(first);
            host.Viewer.MoveView(Host.At(10, 0), Angle.FromDegrees(0));
            host.Plugin.MoveViewControlViewModel.GotoNextSpotCommand.Execute(null);
            Assert.Equal(10, host.Viewer.ViewCenter.X.Value.Micrometers, 6);
            Assert.Equal(5, host.Viewer.ViewCenter.Y.Value.Micrometers, 6);
            Assert.Equal(90, host.Viewer.ViewRotation.Degrees, 6);

            // In an emptied group the new frame is the first, with no earlier frame.
            ILayerGroup frames = host.Layers.FindParent(first.Guid);
            // Copied with ToList, so deleting layers does not change the collection while it is
            // being enumerated.
            foreach (ILayer frame in frames.Layers.ToList())
                host.Layers.DeleteLayer(frame);
            host.Selection.SelectLayer(frames);
            host.AddFrame();
            // The view lands on (10, -5) again, as with the first added frame.
            Assert.Equal(10, host.Viewer.ViewCenter.X.Value.Micrometers, 6);
            Assert.Equal(-5, host.Viewer.ViewCenter.Y.Value.Micrometers, 6);
        }

        [Fact]
        public void SlidersStayInBoundsAndWalkTheLowerRange()
        {
            var host = new Host();
            var tileArray = host.ThreeFramesAndTileSetArray();
            var panel = host.Plugin.TileSetArrayControlViewModel;
            // With three frames, LastFrame 2 covers all of them, so one tile layer per frame
            // appears.
            panel.LastFrame = 2;
            host.WaitFor(() => tileArray.Layers.Count == 3);

            // LastFrame 3 is past the three frames and ends at 2. Decreasing below 0 and setting
            // FirstFrame to 3 both leave FirstFrame at 0, as the assertion shows.
            panel.LastFrame = 3;
            panel.IncrementCommand.Execute(IncrementerOption.DecreaseFirst);
            panel.FirstFrame = 3;
            Assert.Equal(new[] { 0, 2, 2 }, new[] { panel.FirstFrame, panel.LastFrame, panel.FrameCount });

            // Raising FirstFrame to 2 keeps only the highest frame's tile layer, at x = 300.
            panel.FirstFrame = 2;
            host.WaitFor(() => tileArray.Layers.Count == 1);
            var kept = (ITileLayer)tileArray.Layers.Single();
            Assert.Equal(300, kept.Origin.X.Value.Micrometers, 6);

            panel.FirstFrame = 0;
            host.WaitFor(() => tileArray.Layers.Count == 3);
            // Tile layers are listed from the highest frame down: 300, 200, 100.
            Assert.Equal(new[] { 300.0, 200, 100 }, tileArray.Layers.Cast<ITileLayer>().Select(t => Math.Round(t.Origin.X.Value.Micrometers, 6)));

            ((TileLayer)tileArray.Layers[2]).HasAcquiredTiles = true;
            panel.FirstFrame = 2;
            host.WaitFor(() => panel.FirstFrame == 0);
            Assert.Equal(0, panel.FirstFrame);
            Assert.Equal(3, tileArray.Layers.Count);
        }

        /// <summary>
        /// Frames 2000 µm apart, so each drag lies in one frame. Each array's range is shown whole,
        /// after an array whose first frame is higher or whose sample array has fewer frames.
        /// </summary>
        [Fact]
        public void SlidersShowTheRangeOfEachArraySelected()
        {
            var host = new Host();
            var panel = host.Plugin.TileSetArrayControlViewModel;
            // A one-frame sample array far away at x = 10000, with its own tile set array, is used
            // later as a contrast.
            host.NewSampleArray().Origin = Host.At(10000, 0);
            ILayerGroup single = host.Layers.FindParent(host.NewTileSetArray(10000, 0).Guid);
            var frames = new[] { host.NewSampleArray(), host.AddFrame(), host.AddFrame() };
            for (int i = 0; i < frames.Length; i++)
                frames[i].Origin = Host.At(2000 * i, 0);
            // Dragged at x = 4000, this array sits in the third frame. The one at 0 sits in the
            // first frame.
            ILayerGroup late = host.Layers.FindParent(host.NewTileSetArray(4000, 0).Guid);
            ILayerGroup early = host.Layers.FindParent(host.NewTileSetArray(0, 0).Guid);
            host.Selection.SelectLayer(late);
            host.Selection.SelectLayer(early);
            // Selecting the later array first and then the early one still shows the early array's
            // own 0–0 range.
            Assert.Equal(new[] { 0, 0 }, new[] { panel.FirstFrame, panel.LastFrame });

            panel.LastFrame = 2;
            host.WaitFor(() => early.Layers.Count == 3);
            host.Selection.SelectLayer(single);
            host.Selection.SelectLayer(early);
            // AvailableFrames reads 2 for this three-frame sample array, even after the one-frame
            // array was selected in between.
            Assert.Equal(new[] { 0, 2, 2 }, new[] { panel.FirstFrame, panel.LastFrame, panel.AvailableFrames });
        }

        [Fact]
        public void DragCountsAsInsideOnlyWithinTheRotatedFrame()
        {
            var host = new Host();
            // A 1000 by 200 frame, turned 90°, centred at the origin, so its long side runs along
            // y.
            host.NewSampleArray(1000, 200, 90);
            var menu = host.Plugin.MouseDragContextMenuViewModel;

            // At (0, 300) the drag is within the turned frame. At (300, 0) it is outside, though
            // an unturned frame would hold it.
            host.Drag(0, 300, 50, 50, 90);
            Assert.True(menu.SelectionInFrame);
            host.Drag(300, 0, 50, 50, 90);
            Assert.False(menu.SelectionInFrame);
        }

        [Fact]
        public void ErrorsAreShownAndMakeNothing()
        {
            var host = new Host();
            // With no drag made, the command only reports an error and no layer is created.
            host.Plugin.MouseDragContextMenuViewModel.NewSampleArrayFrameCommand.Execute(null);
            Assert.Contains("Drag data not populated correctly", host.LastMessage);
            Assert.Empty(host.Layers.Root.Layers);

            var frame = host.NewSampleArray();
            // The drag is far outside the only frame, so creating a tile set array fails.
            host.Drag(5000, 5000, 10, 10);
            host.Plugin.MouseDragContextMenuViewModel.NewArrayTileSetCommand.Execute(null);
            Assert.Contains("Error creating new tile set array", host.LastMessage);
            // The sample array group keeps just one child, so the failed command added no tile
            // array.
            Assert.Single(((ILayerGroup)host.Layers.Root.Layers[0]).Layers);

            // Any group placed inside the frame group makes AddFrame refuse with a message.
            host.Layers.CreateLayerGroup("Stray", host.Layers.FindParent(frame.Guid));
            host.Plugin.FrameCollectionControlViewModel.AddFrameCommand.Execute(null);
            Assert.Contains("Invalid layer type in the Frame group.", host.LastMessage);
        }

        [Fact]
        public void HelperKnowsItsLayersAndForgetsDeletedTileSets()
        {
            var layers = new LayersManagerService();
            var cache = new LayerDataCache<FrameParameters>();
            var tileLayerManager = new TileLayerManager(layers);
            var helper = new ArrayTomoLayerHelper(layers, new ViewerService(), tileLayerManager, cache);
            ILayerGroup sampleArray = helper.CreateNewSampleArrayGroup();
            ILayerGroup frames = helper.GetFrameGroup(sampleArray);
            var frame = helper.CreateFrameLayer(frames, Host.At(0, 0), Length.FromMicrometers(100), Length.FromMicrometers(50),
                Angle.FromDegrees(0), Angle.FromDegrees(0), new AnnotationManager(layers));
            ILayerGroup tileArray = helper.CreateTileArrayGroup(sampleArray);
            var tileSet = helper.CreateTilesetInFrame(tileArray, frame, Host.At(0, 0), Length.FromMicrometers(10), Length.FromMicrometers(10),
                Angle.FromDegrees(0), tileLayerManager);
            ILayerGroup other = layers.CreateLayerGroup("Other", null);

            // Each layer kind maps to its type, while an unrelated group and null both map to
            // None.
            Assert.Equal(
                new[] { ArrayTomoLayerType.SampleArrayGroup, ArrayTomoLayerType.FrameGroup, ArrayTomoLayerType.Frame, ArrayTomoLayerType.TileArrayGroup, ArrayTomoLayerType.TileSetLayer, ArrayTomoLayerType.None, ArrayTomoLayerType.None },
                new ILayer[] { sampleArray, frames, frame, tileArray, tileSet, other, null }.Select(helper.GetArrayTomoLayerType).ToArray());
            Assert.Same(sampleArray, helper.GetSampleArrayGroup(tileSet));
            // Assert.Throws needs exactly Exception, not a subclass, for a layer outside any
            // sample array.
            Assert.Throws<Exception>(() => helper.GetSampleArrayGroup(other));
            Assert.Same(frame, helper.FindFrameThatHasTileLayer(tileSet));
            // A bare TileLayer that belongs to no frame is not copied, and the result is null.
            Assert.Null(helper.CopyTileSetToFrame(tileArray, frame, (ITileLayer)new TileLayer(), Host.At(0, 0)));

            // Deleting the tile set also removes it from the frame's cached parameters, and the
            // helper no longer claims it.
            layers.DeleteLayer(tileSet);
            Assert.Empty(cache.GetParameters(frame).Layers);
            Assert.False(helper.IsLayerFromArrayTomo(tileSet));
        }

        [Fact]
        public void AnglesAreNormalizedAndPositionsTurnCounterClockwise()
        {
            var helper = new ArrayTomoLayerHelper(new LayersManagerService(), null, null, null);
            // Angles are wrapped into 0–360: -90 becomes 270, 720 becomes 0, 370 becomes 10 and
            // -360 becomes 0.
            Assert.Equal(new[] { 270.0, 0, 10, 0 }, new[] { -90, 720, 370, -360 }.Select(d => helper.NormalizeAngleTo360(Angle.FromDegrees(d)).Degrees));

            var position = new Position(Length.FromMicrometers(2), Length.FromMicrometers(1), Length.FromMicrometers(5), Angle.FromDegrees(7), null, null);
            // (2, 1) about (1, 1) is the offset (1, 0). Turned 90° counter-clockwise it is (0, 1),
            // giving (1, 2). Z and R pass through unchanged.
            var turned = helper.AdjustPostionForRotation(Angle.FromDegrees(90), position, Host.At(1, 1));
            Assert.Equal(1, turned.X.Value.Micrometers, 6);
            Assert.Equal(2, turned.Y.Value.Micrometers, 6);
            Assert.Equal(5, turned.Z.Value.Micrometers, 6);
            Assert.Equal(7, turned.R.Value.Degrees, 6);
        }
    }
}
