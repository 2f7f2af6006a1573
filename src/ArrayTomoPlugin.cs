using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo
{
    /// <summary>
    /// The plug-in's start: the host creates it with its services. It creates the settings, the
    /// frame data cache, the layer helper and the view models of the plug-in's panels.
    /// </summary>
    public class ArrayTomoPlugin
    {
        public ArrayTomoPlugin(
            IMessageService messageService,
            ISelectionService selectionService,
            ILayersManagerService layersManagerService,
            IViewerService viewerService,
            IApplicationService applicationService,
            IAnnotationManager annotationManager,
            ITileLayerManager tileLayerManager,
            IMicroscopeManager microscopeManager,
            IDispatcherService dispatcherService,
            IAcquisitionRequestService acquisitionRequestService,
            IJobDirector jobDirector,
            ITileLayerCreationService tileLayerCreationService)
        {
            var pluginSettings = new PluginSettings();
            var frameDataCache = new LayerDataCache<FrameParameters>();
            var arrayTomoHelper = new ArrayTomoLayerHelper(layersManagerService, viewerService, tileLayerManager, frameDataCache);

            PluginMainMenuViewModel = new PluginMainMenuViewModel(pluginSettings, messageService, selectionService);
            FrameControlViewModel = new FrameControlViewModel(arrayTomoHelper, selectionService, frameDataCache);
            FrameCollectionControlViewModel = new FrameCollectionControlViewModel(arrayTomoHelper, selectionService, annotationManager, messageService, microscopeManager);
            MoveViewControlViewModel = new MoveViewControlViewModel(selectionService, arrayTomoHelper, layersManagerService, messageService);
            MouseDragContextMenuViewModel = new MouseDragContextMenuViewModel(arrayTomoHelper, viewerService, messageService, layersManagerService, tileLayerManager, annotationManager, applicationService, selectionService, microscopeManager);
            TileSetArrayControlViewModel = new TileSetArrayControlViewModel(arrayTomoHelper, layersManagerService, selectionService, frameDataCache, messageService,
                dispatcherService, acquisitionRequestService, jobDirector, microscopeManager, applicationService, tileLayerCreationService);
        }

        public PluginMainMenuViewModel PluginMainMenuViewModel { get; private set; }

        public FrameControlViewModel FrameControlViewModel { get; private set; }

        public FrameCollectionControlViewModel FrameCollectionControlViewModel { get; private set; }

        public MoveViewControlViewModel MoveViewControlViewModel { get; private set; }

        public MouseDragContextMenuViewModel MouseDragContextMenuViewModel { get; private set; }

        public TileSetArrayControlViewModel TileSetArrayControlViewModel { get; private set; }
    }
}
