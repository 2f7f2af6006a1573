using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.ArrayTomo;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests
{
    /// <summary>The stand-in host with the plug-in started in it, and the user's gestures.</summary>
    public class Host
    {
        public readonly LayersManagerService Layers = new LayersManagerService();
        public readonly SelectionService Selection;
        public readonly ViewerService Viewer = new ViewerService();
        public readonly ApplicationService Application = new ApplicationService();
        public readonly MessageService Messages = new MessageService();
        public readonly JobDirector Jobs = new JobDirector();
        /// <summary>
        /// Starts connected, with the stage at the origin.
        /// </summary>
        public readonly MicroscopeManager Microscope = new MicroscopeManager { IsConnected = true, CurrentStagePosition = At(0, 0) };
        public readonly DispatcherService Dispatcher = new DispatcherService();
        public readonly ArrayTomoPlugin Plugin;

        public Host()
        {
            // SelectionService needs the layer tree to find parents, so it is built here and not
            // in a field initializer.
            Selection = new SelectionService(Layers);
            // The plug-in receives the very instances the tests inspect, plus managers that share
            // the same layer tree.
            Plugin = new ArrayTomoPlugin(Messages, Selection, Layers, Viewer, Application, new AnnotationManager(Layers), new TileLayerManager(Layers),
                Microscope, Dispatcher, new AcquisitionRequestService(Layers, Jobs), Jobs, new TileLayerCreationService());
            // The project is opened only after the plug-in exists, so CurrentProjectChanged is
            // raised with the plug-in already built; the project tests expect ProjectLoaded to be
            // true from the start.
            Application.CurrentProject = new object();
        }

        /// <summary>
        /// Only X and Y are set, both in micrometres; Z and the three angles stay null.
        /// </summary>
        public static Position At(double x, double y)
        {
            return new Position(Length.FromMicrometers(x), Length.FromMicrometers(y), null, null, null, null);
        }

        /// <summary>
        /// This is null while nothing has been shown.
        /// </summary>
        public string LastMessage { get { return Messages.Shown.LastOrDefault(); } }

        /// <summary>
        /// X and Y are given as plain numbers in metres, while the size is given as Length values;
        /// for example, Drag(30, 40, …) stores X = 0.00003, which the first test reads back as a
        /// frame origin of 30 µm.
        /// </summary>
        public void Drag(double x, double y, double width, double height, double degrees = 0)
        {
            Viewer.Drag(new ViewerDragData { X = x / 1e6, Y = y / 1e6, Width = Length.FromMicrometers(width), Height = Length.FromMicrometers(height), ViewerRotation = Angle.FromDegrees(degrees) });
        }

        /// <summary>
        /// With the defaults, the frame is 1000 by 500 µm at the origin, and it is unrotated.
        /// </summary>
        public AnnotationLayer NewSampleArray(double width = 1000, double height = 500, double degrees = 0)
        {
            Drag(0, 0, width, height, degrees);
            Plugin.MouseDragContextMenuViewModel.NewSampleArrayFrameCommand.Execute(null);
            return (AnnotationLayer)Selection.CurrentLayer;
        }

        public AnnotationLayer AddFrame()
        {
            Plugin.FrameCollectionControlViewModel.AddFrameCommand.Execute(null);
            return (AnnotationLayer)Selection.CurrentLayer;
        }

        /// <summary>
        /// The default drag of 200 by 100 at (100, 50) lies on the default sample array's first
        /// frame, so the tile set command has a frame to go into.
        /// </summary>
        public TileLayer NewTileSetArray(double x = 100, double y = 50)
        {
            Drag(x, y, 200, 100);
            Plugin.MouseDragContextMenuViewModel.NewArrayTileSetCommand.Execute(null);
            return (TileLayer)Selection.CurrentLayer;
        }

        /// <summary>A sample array of three frames along X, and a tile set array in the first.</summary>
        public ILayerGroup ThreeFramesAndTileSetArray()
        {
            NewSampleArray();
            AddFrame();
            AddFrame();
            // The new tile set's parent is its tile set array group, and that group is what gets
            // selected and returned.
            var tileArray = Layers.FindParent(NewTileSetArray().Guid);
            Selection.SelectLayer(tileArray);
            return tileArray;
        }

        /// <summary>Checks under the dispatcher's lock, so a change applied after the debounce is whole.</summary>
        public void WaitFor(Func<bool> condition)
        {
            // After ten seconds the loop just ends without throwing, so a condition that never
            // holds shows up as a failure in the caller's next assert.
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 10000)
            {
                lock (Dispatcher.Lock)
                    if (condition())
                        return;
                // The sleep happens outside the lock, so a change waiting on the dispatcher can
                // run between checks.
                Thread.Sleep(20);
            }
        }
    }
}
