/*
 * Checks each plug-in job end to end, each test on a fresh Host, by executing the view models'
 * commands and setters and then asserting on the layer tree, the selection, the view and the
 * messages. Changes that the tile set panel applies later, after its debounce, are awaited with
 * Host.WaitFor. The user's answers to questions and prompts are queued on host.Messages.Answers
 * beforehand; when nothing is queued, the stub answers No or Cancel.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests
{
    /// <summary>One test a job, driven through the view models that ArrayTomoPlugin creates.</summary>
    public class JobTests
    {
        [Fact]
        public void NewSampleArrayFromDragSelectsItsFirstFrame()
        {
            var host = new Host();
            // The frame's origin is the drag's corner (30, 40), and its width is the drag's 1000.
            host.Drag(30, 40, 1000, 500);
            host.Plugin.MouseDragContextMenuViewModel.NewSampleArrayFrameCommand.Execute(null);

            var frame = (IAnnotationLayer)host.Selection.CurrentLayer;
            ILayerGroup frames = host.Layers.FindParent(frame.Guid);
            // The tree is Sample Array 1, which holds Frames, which holds the frame.
            Assert.Equal("Frames", frames.DisplayName);
            Assert.Equal("Sample Array 1", host.Layers.FindParent(frames.Guid).DisplayName);
            Assert.Equal(30, frame.Origin.X.Value.Micrometers, 6);
            Assert.Equal(40, frame.Origin.Y.Value.Micrometers, 6);
            Assert.Equal(1000, frame.Width.Micrometers, 6);
        }

        [Fact]
        public void NewTileSetArrayFromDragInsideFrame()
        {
            var host = new Host();
            host.NewSampleArray();
            host.Drag(100, 50, 200, 100);
            // The drag from (100, 50), 200 by 100, falls on the 1000 by 500 frame at the origin.
            Assert.True(host.Plugin.MouseDragContextMenuViewModel.SelectionInFrame);
            host.Plugin.MouseDragContextMenuViewModel.NewArrayTileSetCommand.Execute(null);

            var tileSet = (ITileLayer)host.Selection.CurrentLayer;
            ILayerGroup tileArray = host.Layers.FindParent(tileSet.Guid);
            Assert.Equal("Tile Set Array 1", tileArray.DisplayName);
            Assert.Equal("Sample Array 1", host.Layers.FindParent(tileArray.Guid).DisplayName);
            Assert.Equal(100, tileSet.Origin.X.Value.Micrometers, 6);
            Assert.Equal(200, tileSet.Width.Micrometers, 6);
        }

        [Fact]
        public void AddFrameOffsetsTheOnlyFrameAndSelectsTheNewOne()
        {
            var host = new Host();
            host.NewSampleArray();
            var frame = host.AddFrame();

            // The added frame sits at (100, −50) from the first frame at (0, 0), and it becomes
            // frame index 1.
            Assert.Equal(100, frame.Origin.X.Value.Micrometers, 6);
            Assert.Equal(-50, frame.Origin.Y.Value.Micrometers, 6);
            Assert.Equal(1, host.Plugin.FrameControlViewModel.FrameIndex);
            Assert.True(host.Plugin.FrameCollectionControlViewModel.FrameGroupSelected);
        }

        [Fact]
        public void FramePanelShowsAndSetsTheSelectedFrame()
        {
            var host = new Host();
            var first = host.NewSampleArray();
            host.AddFrame();
            var panel = host.Plugin.FrameControlViewModel;
            host.Selection.SelectLayer(first);
            Assert.True(panel.IsArrayTomoFrame);
            Assert.Equal(0, panel.FrameIndex);

            // Rotation is linked both ways: setting it on the panel changes the frame, and setting
            // it on the frame updates the panel.
            panel.FrameRotation = Angle.FromDegrees(30);
            Assert.Equal(30, first.Rotation.Degrees);
            first.Rotation = Angle.FromDegrees(45);
            Assert.Equal(45, panel.FrameRotation.Degrees);

            // The Frames group is not itself a frame.
            host.Selection.SelectLayer(host.Layers.FindParent(first.Guid));
            Assert.False(panel.IsArrayTomoFrame);

            // This annotation is outside the tree; once it is selected, a later rotation of the
            // first frame must leave it at 5°.
            var note = new AnnotationLayer { Rotation = Angle.FromDegrees(5) };
            host.Selection.SelectLayer(note);
            first.Rotation = Angle.FromDegrees(60);
            Assert.Equal(5, note.Rotation.Degrees);
        }

        [Fact]
        public void NextAndPreviousStepTheViewThroughTheFrames()
        {
            var host = new Host();
            var tileArray = host.ThreeFramesAndTileSetArray();
            // Raising LastFrame to 1 gives one tile set for each of frames 0 and 1; the change
            // lands after the debounce, hence the wait.
            host.Plugin.TileSetArrayControlViewModel.LastFrame = 1;
            host.WaitFor(() => tileArray.Layers.Count == 2);
            var move = host.Plugin.MoveViewControlViewModel;
            // These are the three frames in tree order, indices 0 to 2.
            List<ILayer> frameLayers = host.Layers.GetAllLayers().OfType<IAnnotationLayer>().Cast<ILayer>().ToList();

            // The tile set of frame 0 has no earlier frame but does have a later one.
            host.Selection.SelectLayer(tileArray.Layers[0]);
            Assert.False(move.CanMoveBack);
            Assert.True(move.CanMoveForward);
            // This moves to frame 1 and centres the view on its origin (100, −50).
            move.GotoNextSpotCommand.Execute(null);
            Assert.Same(frameLayers[1], host.Selection.CurrentLayer);
            Assert.Equal(100, host.Viewer.ViewCenter.X.Value.Micrometers, 6);
            Assert.Equal(-50, host.Viewer.ViewCenter.Y.Value.Micrometers, 6);

            Assert.True(move.CanMoveBack);
            move.GotoPreviousSpotCommand.Execute(null);
            Assert.Same(frameLayers[0], host.Selection.CurrentLayer);
            Assert.Equal(0, host.Viewer.ViewCenter.X.Value.Micrometers, 6);

            // The lower slider appends the tile set of frame 0 after the one of frame 1.
            var panel = host.Plugin.TileSetArrayControlViewModel;
            host.Selection.SelectLayer(tileArray);
            // FirstFrame 1 drops the tile set of frame 0 and leaves one; going back to 0 re-adds
            // it.
            panel.FirstFrame = 1;
            host.WaitFor(() => tileArray.Layers.Count == 1);
            panel.FirstFrame = 0;
            host.WaitFor(() => tileArray.Layers.Count == 2);
            // Layers[1] now belongs to frame 0, so CanMoveBack follows the frame and not the
            // position in the list.
            host.Selection.SelectLayer(tileArray.Layers[1]);
            Assert.False(move.CanMoveBack);
            Assert.True(move.CanMoveForward);
        }

        [Fact]
        public void RangeSlidersAddAndRemoveTileSetsAcrossFrames()
        {
            var host = new Host();
            host.NewSampleArray();
            host.AddFrame();
            host.AddFrame();
            var tileArray = host.Layers.FindParent(host.NewTileSetArray().Guid);
            var panel = host.Plugin.TileSetArrayControlViewModel;
            // Three frames give 2, the highest frame index.
            Assert.Equal(2, panel.AvailableFrames);

            // Two steps take LastFrame from 0 to 2; the third tile set sits at (100, 50) + 2 ×
            // (100, −50) = (300, −50).
            panel.IncrementCommand.Execute(IncrementerOption.IncreaseLast);
            panel.IncrementCommand.Execute(IncrementerOption.IncreaseLast);
            host.WaitFor(() => tileArray.Layers.Count == 3);
            Assert.Equal(2, panel.LastFrame);
            var last = (ITileLayer)tileArray.Layers[2];
            Assert.Equal(300, last.Origin.X.Value.Micrometers, 6);
            Assert.Equal(-50, last.Origin.Y.Value.Micrometers, 6);

            // With every tile set acquired, shrinking to frame 0 asks first; with no queued
            // answer, the slider returns to 2 and nothing is deleted.
            foreach (TileLayer tileSet in tileArray.Layers)
                tileSet.HasAcquiredTiles = true;
            panel.LastFrame = 0;
            host.WaitFor(() => panel.LastFrame == 2);
            Assert.Equal(2, panel.LastFrame);
            Assert.Equal(3, tileArray.Layers.Count);
            Assert.StartsWith("Confirm Delete", host.LastMessage);

            // Answering Yes lets LastFrame 1 remove only the tile set of frame 2.
            host.Messages.Answers.Enqueue("Yes");
            panel.LastFrame = 1;
            host.WaitFor(() => tileArray.Layers.Count == 2);
            Assert.DoesNotContain(last, tileArray.Layers);
        }

        [Fact]
        public void ResetAcquisitionOnlyAfterOk()
        {
            var host = new Host();
            var tileArray = host.ThreeFramesAndTileSetArray();
            var tileSet = (TileLayer)tileArray.Layers[0];
            tileSet.HasAcquiredTiles = true;
            var panel = host.Plugin.TileSetArrayControlViewModel;

            // With no queued answer the stub gives Cancel, so the acquired flag stays set.
            panel.ResetContainedTilesetsCommand.Execute(null);
            Assert.True(tileSet.HasAcquiredTiles);

            // After OK the reset lands later, so the test waits for it.
            host.Messages.Answers.Enqueue("OK");
            panel.ResetContainedTilesetsCommand.Execute(null);
            host.WaitFor(() => !tileSet.HasAcquiredTiles);
            Assert.False(tileSet.HasAcquiredTiles);
        }

        [Fact]
        public void CopyTileSetArrayTakesTheGivenNameAndCancelMakesNothing()
        {
            var host = new Host();
            var tileArray = host.ThreeFramesAndTileSetArray();
            ILayerGroup sampleArray = host.Layers.FindParent(tileArray.Guid);
            var panel = host.Plugin.TileSetArrayControlViewModel;

            // The queued text answers the name prompt; the copy is appended last to the sample
            // array, with the same origin and width as the source.
            host.Messages.Answers.Enqueue("Second");
            panel.CopyTilesetArrayCommand.Execute(null);
            var copy = (ILayerGroup)sampleArray.Layers.Last();
            Assert.Equal("Second", copy.DisplayName);
            var tileSet = (ITileLayer)copy.Layers.Single();
            Assert.Equal(100, tileSet.Origin.X.Value.Micrometers, 6);
            Assert.Equal(200, tileSet.Width.Micrometers, 6);

            // With no queued answer the prompt is cancelled, so the sample array keeps Frames, the
            // original array and "Second".
            panel.CopyTilesetArrayCommand.Execute(null);
            Assert.Equal(3, sampleArray.Layers.Count);
        }

        [Fact]
        public void AcquireAllTileSetsRunsOneJob()
        {
            var host = new Host();
            var tileArray = host.ThreeFramesAndTileSetArray();
            var panel = host.Plugin.TileSetArrayControlViewModel;
            var running = new List<bool>();
            // This records each JobRunning value in the order of change.
            panel.PropertyChanged += (sender, e) => { if (e.PropertyName == "JobRunning") running.Add(panel.JobRunning); };
            Assert.True(panel.CanAcquireAllTilesets);

            panel.AcquireAllTilesetsCommand.Execute(null);
            Assert.True(((ITileLayer)tileArray.Layers[0]).HasAcquiredTiles);
            // The stub acquisition sets the job to Running and back to Idle within the call, so
            // the panel reports true, then false.
            Assert.Equal(new[] { true, false }, running);
            Assert.False(panel.CanAcquireAllTilesets);
            // Selecting away and back makes the panel read the tile sets' acquired state afresh.
            host.Selection.SelectLayer(null);
            host.Selection.SelectLayer(tileArray);
            Assert.True(panel.AnyTilesetsAcquiredYet);
        }

        [Fact]
        public void ApplyChangesModeDecidesWhetherAnEditReachesAllFrames()
        {
            var host = new Host();
            var tileArray = host.ThreeFramesAndTileSetArray();
            var panel = host.Plugin.TileSetArrayControlViewModel;
            panel.LastFrame = 1;
            host.WaitFor(() => tileArray.Layers.Count == 2);
            var first = (TileLayer)tileArray.Layers[0];
            var second = (TileLayer)tileArray.Layers[1];
            host.Selection.SelectLayer(first);

            // In the default mode, an edit to one tile set reaches the tile set of every frame.
            first.Width = Length.FromMicrometers(300);
            Assert.Equal(300, second.Width.Micrometers, 6);

            // In SelectedTilesetOnly mode the second tile set keeps its 300.
            panel.ApplyChangesMode = ApplyChangesOption.SelectedTilesetOnly;
            first.Width = Length.FromMicrometers(50);
            Assert.Equal(300, second.Width.Micrometers, 6);
        }

        [Fact]
        public void MainMenuKnowsOurTileSetsAndSettingsForwardChanges()
        {
            var host = new Host();
            var frame = host.NewSampleArray();
            host.NewTileSetArray();
            // The selected layer here is the new tile set; a frame does not count.
            Assert.True(host.Plugin.PluginMainMenuViewModel.IsOurLayer);
            host.Selection.SelectLayer(frame);
            Assert.False(host.Plugin.PluginMainMenuViewModel.IsOurLayer);

            var settings = new PluginSettings();
            // Two view models share one settings object, so a change through the other one and a
            // change made directly on settings both reach this dialog, in that order.
            var dialog = new PluginSettingsViewModel(settings);
            var changed = new List<string>();
            dialog.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            new PluginSettingsViewModel(settings).IntSetting = 7;
            settings.BoolSetting = true;
            Assert.Equal(new[] { "IntSetting", "BoolSetting" }, changed);
            Assert.Equal(7, dialog.IntSetting);
        }

        [Fact]
        public void ProjectFlagsFollowTheProjectAndItsSampleArrays()
        {
            var host = new Host();
            var tileSets = host.Plugin.TileSetArrayControlViewModel;
            // Host opened a project, but no sample array exists yet.
            Assert.True(host.Plugin.MouseDragContextMenuViewModel.ProjectLoaded);
            Assert.False(tileSets.ProjectHasArrayTomo);
            host.NewSampleArray();
            Assert.True(tileSets.ProjectHasArrayTomo);

            // Closing the project clears both flags; reopening it finds the sample array still in
            // the tree.
            host.Application.CurrentProject = null;
            Assert.False(host.Plugin.MouseDragContextMenuViewModel.ProjectLoaded);
            Assert.False(tileSets.ProjectHasArrayTomo);
            host.Application.CurrentProject = new object();
            Assert.True(tileSets.ProjectHasArrayTomo);

            // Root.Layers[0] is Sample Array 1; deleting it removes its layers and then it, which
            // clears the flag.
            host.Layers.DeleteLayer(host.Layers.Root.Layers[0]);
            Assert.False(tileSets.ProjectHasArrayTomo);
        }
    }
}
