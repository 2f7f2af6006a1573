/*
 * Keeps a view model for the currently selected array tomography tile set or tile array group and
 * turns changes to its frame range into added or deleted tile sets in the frames. Selection
 * changes fill FirstFrame, LastFrame and AvailableFrames from the layers. Range edits set a
 * per-end flag and restart a one-shot timer, and when it fires ApplyChanges works out which frames
 * gained or lost coverage and changes the layers. Project, layer and job events keep
 * ProjectHasArrayTomo, JobRunning and CanAcquireAllTilesets current. Commands acquire, reset or
 * copy the selected group's tile sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Timers;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    public class TileSetArrayControlViewModel : ViewModelBase
    {
        #region Private Members

        /// <summary>
        /// Tells UpdateTilesetCollection which end of the frame range moved, so it compares only
        /// that end against the frames that actually hold tile sets.
        /// </summary>
        private enum RangeSelector
        {
            UpperRange, 
            LowerRange
        }

        /// <summary>
        /// One-shot debounce timer. It defaults to 2000 ms and can be overridden from configuration
        /// in the constructor, so a burst of range edits produces one layer update after the last
        /// edit.
        /// </summary>
        private readonly Timer debounceTimer = new Timer(TimeSpan.FromSeconds(2).TotalMilliseconds);
        private readonly ISelectionService selectionService;
        private readonly ILayersManagerService layersManagerService;
        private readonly ILayerDataCache<FrameParameters> frameLayerDataCache;
        private readonly IMessageService messageService;
        private readonly IArrayTomoLayerHelper arrayTomoHelper;
        private readonly IAcquisitionRequestService acquisitionRequestService;
        private readonly IJobDirector jobDirector;
        private readonly IDispatcherService dispatcherService;
        private readonly IMicroscopeManager microscopeManager;
        private readonly IApplicationService applicationService;

        private TileLayerCollectionController tileSetPropertyController;

        /// <summary>
        /// Set by the FirstFrame and LastFrame setters and read and cleared by ApplyChanges, so
        /// both ends can be pending when the timer fires.
        /// </summary>
        private bool updateLowerRange;
        private bool updateUpperRange;
        /// <summary>
        /// True while applicationService has a current project. CheckIfProjectHasArrayTomoItems
        /// reports false without scanning layers when this is false.
        /// </summary>
        private bool projectLoaded;

        private int lastFrame;
        private int firstFrame;
        private int frameCount;
        private int availableFrames;
        private bool tileArrayGroupSelected;
        private bool anyTilesetsAcquiredYet;
        private bool tilesetSelected;
        private string selectedTileArrayGroup;
        private bool jobRunning;
        private RelayCommand incrementCommand;
        private RelayCommand resetContainedTilesetsCommand;
        private bool projectHasArrayTomo;
        private RelayCommand copyTilesetArrayCommand;
        private bool canAcquireAllTilesets;
        private RelayCommand acquireAllTilesetsCommand;
        private BackgroundWorker resetWorker;
        private IWorkingDialog resetWorkDialog;

        #endregion //Private Members

        #region Public Properties

        /// <summary>
        /// Zero-based index of the last frame in the range. It is accepted only if it differs from
        /// the current value, is not below FirstFrame and is not above AvailableFrames; other
        /// values are dropped without notice.
        /// </summary>
        public int LastFrame
        {
            get { return lastFrame; }
            set
            {
                if (lastFrame != value && value >= FirstFrame && value <= AvailableFrames)
                {
                    lastFrame = value;
                    // FrameCount is the difference of the two indices, not an inclusive count:
                    // FirstFrame 2 and LastFrame 5 give 3.
                    FrameCount = LastFrame - FirstFrame;
                    updateUpperRange = true;
                    Debounce();

                    OnPropertyChanged("LastFrame");
                }
            }
        }

        /// <summary>
        /// Zero-based index of the first frame in the range. It is accepted only if it changed and
        /// lies between 0 and LastFrame; rejected values leave every field untouched.
        /// </summary>
        public int FirstFrame
        {
            get { return firstFrame; }
            set
            {
                if (firstFrame != value && value <= LastFrame && value >= 0)
                {
                    firstFrame = value;
                    FrameCount = LastFrame - FirstFrame;
                    updateLowerRange = true;
                    Debounce();

                    OnPropertyChanged("FirstFrame");
                }
            }
        }

        /// <summary>
        /// Derived by both range setters. A value assigned from outside would be overwritten by the
        /// next range change.
        /// </summary>
        public int FrameCount
        {
            get { return frameCount; }
            set
            {
                if (frameCount != value)
                {
                    frameCount = value;
                    OnPropertyChanged("FrameCount");
                }
            }
        }

        /// <summary>
        /// Upper bound for LastFrame. The constructor starts it at int.MaxValue, so no LastFrame is
        /// rejected before a group has been selected.
        /// </summary>
        public int AvailableFrames
        {
            get { return availableFrames; }
            set
            {
                if (availableFrames != value)
                {
                    availableFrames = value;
                    OnPropertyChanged("AvailableFrames");
                }
            }
        }

        public bool TileArrayGroupSelected
        {
            get { return tileArrayGroupSelected; }
            set
            {
                if (tileArrayGroupSelected != value)
                {
                    tileArrayGroupSelected = value;
                    OnPropertyChanged("TileArrayGroupSelected");
                }
            }
        }

        public bool AnyTilesetsAcquiredYet
        {
            get { return anyTilesetsAcquiredYet; }
            set
            {
                if (anyTilesetsAcquiredYet != value)
                {
                    anyTilesetsAcquiredYet = value;
                    OnPropertyChanged("AnyTilesetsAcquiredYet");
                }
            }
        }

        public bool TilesetSelected
        {
            get { return tilesetSelected; }
            set
            {
                if (tilesetSelected != value)
                {
                    tilesetSelected = value;
                    OnPropertyChanged("TilesetSelected");
                }
            }
        }

        public string SelectedTileArrayGroup
        {
            get { return selectedTileArrayGroup; }
            set
            {
                if (selectedTileArrayGroup != value)
                {
                    selectedTileArrayGroup = value;
                    OnPropertyChanged("SelectedTileArrayGroup");
                }
            }
        }

        public bool JobRunning
        {
            get { return jobRunning; }
            set
            {
                if (jobRunning != value)
                {
                    jobRunning = value;
                    OnPropertyChanged("JobRunning");
                }
            }
        }

        /// <summary>
        /// The command parameter must be an IncrementerOption; Increment casts it and reports a
        /// failed cast as an error.
        /// </summary>
        public RelayCommand IncrementCommand
        {
            get { return incrementCommand ?? (incrementCommand = new RelayCommand(parameter => Increment(parameter))); }
        }

        public RelayCommand ResetContainedTilesetsCommand
        {
            get
            {
                return resetContainedTilesetsCommand ?? (resetContainedTilesetsCommand = new RelayCommand(
                                                                                             parameter => ResetContainedTilesets()));
            }
        }

        public bool ProjectHasArrayTomo
        {
            get { return projectHasArrayTomo; }
            set
            {
                if (projectHasArrayTomo != value)
                {
                    projectHasArrayTomo = value;
                    OnPropertyChanged("ProjectHasArrayTomo");
                }
            }
        }

        public RelayCommand CopyTilesetArrayCommand
        {
            get { return copyTilesetArrayCommand ?? (copyTilesetArrayCommand = new RelayCommand(parameter => CopyTilesetArray())); }
        }

        /// <summary>
        /// Passes straight through to the TileLayerCollectionController, so the mode belongs to the
        /// controller and not to this view model.
        /// </summary>
        public ApplyChangesOption ApplyChangesMode
        {
            get { return tileSetPropertyController.ChangeMode; }
            set
            {
                tileSetPropertyController.ChangeMode = value;
                OnPropertyChanged("ApplyChangesMode"); 
            }
        }

        public ObservableCollection<ApplyChangesOption> EditOptions { get; private set; }

        #endregion //Public Properties

        #region Constructor

        public TileSetArrayControlViewModel(IArrayTomoLayerHelper arrayTomoHelper, ILayersManagerService layersManagerService,
                                            ISelectionService selectionService, ILayerDataCache<FrameParameters> frameLayerDataCache,
                                            IMessageService messageService,
                                            IDispatcherService dispatcherService, 
                                            IAcquisitionRequestService acquisitionRequestService, 
                                            IJobDirector jobDirector,
                                            IMicroscopeManager microscopeManager,
                                            IApplicationService applicationService,
                                            ITileLayerCreationService tileLayerCreationService)
        {
            this.arrayTomoHelper = arrayTomoHelper;

            this.layersManagerService = layersManagerService;
            this.selectionService = selectionService;
            this.frameLayerDataCache = frameLayerDataCache;
            this.messageService = messageService;
            this.acquisitionRequestService = acquisitionRequestService;
            this.jobDirector = jobDirector;
            this.dispatcherService = dispatcherService;
            this.microscopeManager = microscopeManager;
            this.applicationService = applicationService;

            // The project and job subscriptions are made before the controller and timer are set
            // up. A handler raised during construction would therefore see those members still
            // unset.
            this.applicationService.CurrentProjectChanged += ApplicationServiceOnCurrentProjectChanged;

            this.jobDirector.StateChanged += JobDirectorStateChanged;

            EditOptions = new ObservableCollection<ApplyChangesOption>();
            // EditOptions lists every member of ApplyChangesOption in Enum.GetValues order.
            foreach (ApplyChangesOption changeOption in Enum.GetValues(typeof(ApplyChangesOption)))
            {
                EditOptions.Add(changeOption);
            }
            tileSetPropertyController = new TileLayerCollectionController(arrayTomoHelper, tileLayerCreationService);
            tileSetPropertyController.ChangeMode = ApplyChangesOption.TilesetsInAllFrames;

            selectionService.CurrentLayerChanged += SelectedLayerChanged;

            // Keeps the LastFrame setter from rejecting values until a selection supplies the real
            // frame count.
            AvailableFrames = int.MaxValue;

            // The setting is read as milliseconds, because Timer.Interval uses milliseconds. A
            // non-numeric value makes double.Parse throw and the constructor fail.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["ChannelColorCorrelation.DebounceTimeout"]))
            {
                debounceTimer.Interval = double.Parse(ConfigurationManager.AppSettings["ChannelColorCorrelation.DebounceTimeout"]);
            }
            // With AutoReset off the timer fires once per Start, and Debounce restarts it on each
            // edit.
            debounceTimer.AutoReset = false;
            debounceTimer.Elapsed += debounceTimer_Elapsed;

            this.layersManagerService.LayerAdded += LayerAddedOrRemoved;
            this.layersManagerService.LayerRemoved += LayerAddedOrRemoved;
            // Adding, removing and being about to remove a layer all lead to a full rescan for
            // array tomography layers.
            this.layersManagerService.LayerBeingRemoved += LayerAddedOrRemoved;
        }

        private void LayerAddedOrRemoved(object sender, LayerEventArgs layerEventArgs)
        {
            CheckIfProjectHasArrayTomoItems();
        }

        /// <summary>
        /// A null current project makes projectLoaded false, so the rescan reports
        /// ProjectHasArrayTomo false.
        /// </summary>
        private void ApplicationServiceOnCurrentProjectChanged(object sender, EventArgs eventArgs)
        {
            projectLoaded = applicationService.CurrentProject != null;
            CheckIfProjectHasArrayTomoItems();
        }

        /// <summary>
        /// Sets ProjectHasArrayTomo true as soon as any layer is recognised by arrayTomoHelper, and
        /// false if none is or no project is loaded. The ToList call takes a snapshot before the
        /// scan.
        /// </summary>
        private void CheckIfProjectHasArrayTomoItems()
        {
            if (projectLoaded)
            {
                IEnumerable<ILayer> allLayers = layersManagerService.GetAllLayers().ToList();
                foreach (ILayer layer in allLayers)
                {
                    if (arrayTomoHelper.IsLayerFromArrayTomo(layer))
                    {
                        ProjectHasArrayTomo = true;
                        return;
                    }
                }
            }

            ProjectHasArrayTomo = false;
        }

        /// <summary>
        /// JobRunning is true for every job state other than Idle. The acquire flag is re-evaluated
        /// on each state change.
        /// </summary>
        private void JobDirectorStateChanged(object sender, EventArgs eventArgs)
        {
            UpdateCanAcquireAllTilesets();
            JobRunning = jobDirector.State != JobState.Idle;
        }

        /// <summary>
        /// The flag is true only when a tile array group is selected and at least one of its
        /// ITileLayer children has no acquired tiles. Selecting a single tile set makes it false.
        /// </summary>
        private void UpdateCanAcquireAllTilesets()
        {
            if (this.TileArrayGroupSelected)
            {
                ILayerGroup tileArray = selectionService.CurrentLayer as ILayerGroup;
                foreach (ILayer layer in tileArray.Layers.ToList())
                {
                    ITileLayer tileLayer = layer as ITileLayer;
                    if (tileLayer != null && !tileLayer.HasAcquiredTiles)
                    {
                        CanAcquireAllTilesets = true;
                        return;
                    }
                }
                this.CanAcquireAllTilesets = false;
            }
            else
            {
                this.CanAcquireAllTilesets = false;
            }
        }

        /// <summary>
        /// The getter also requires a connected microscope, so the stored flag alone does not
        /// enable acquisition.
        /// </summary>
        public bool CanAcquireAllTilesets
        {
            get { return canAcquireAllTilesets && microscopeManager != null && microscopeManager.IsConnected; }
            set
            {
                if (canAcquireAllTilesets != value)
                {
                    canAcquireAllTilesets = value;
                    OnPropertyChanged("CanAcquireAllTilesets");
                }
            }
        }

        public RelayCommand AcquireAllTilesetsCommand
        {
            get { return acquireAllTilesetsCommand ?? (acquireAllTilesetsCommand = new RelayCommand(param => this.AcquireAllTilesets())); }
        }

        #endregion //Constructor

        #region Private Methods


        /// <summary>
        /// Collects, in child order, the Guids of the selected group's children that
        /// arrayTomoHelper classifies as tile set layers and sends them in one acquisition request.
        /// Nothing happens when no group is selected.
        /// </summary>
        private void AcquireAllTilesets()
        {
            if (TileArrayGroupSelected)
            {
                ILayerGroup tileArray = selectionService.CurrentLayer as ILayerGroup;
                List<Guid> layersToAcquire = new List<Guid>();
                foreach (ILayer layer in tileArray.Layers)
                {
                    if (arrayTomoHelper.GetArrayTomoLayerType(layer) == ArrayTomoLayerType.TileSetLayer)
                    {
                        layersToAcquire.Add(layer.Guid);
                    }
                }

                this.acquisitionRequestService.RequestAcquisition(layersToAcquire);
            }
        }

        /// <summary>
        /// Stop then Start restarts the countdown, so only the last of several quick edits leads to
        /// ApplyChanges.
        /// </summary>
        private void Debounce()
        {
            debounceTimer.Stop();
            debounceTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread, not the thread that made the edit.
        /// </summary>
        private void debounceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            debounceTimer.Stop();
            ApplyChanges();
        }

        /// <summary>
        /// Handles the lower end before the upper end and then clears both flags, whatever the
        /// updates did.
        /// </summary>
        private void ApplyChanges()
        {
            // The layer work is passed to dispatcherService.Invoke rather than run on the timer's
            // thread.
            dispatcherService.Invoke(new Action(() =>
                {
                    if (updateLowerRange)
                    {
                        UpdateTilesetCollection(RangeSelector.LowerRange);
                    }

                    if (updateUpperRange)
                    {
                        UpdateTilesetCollection(RangeSelector.UpperRange);
                    }

                    // Any flag set while the updates ran, for example by a declined delete
                    // restoring the range, is also cleared here.
                    updateUpperRange = false;
                    updateLowerRange = false;
                }), new object[0]);
        }

        /// <summary>
        /// Runs on each selection change. For a tile set or tile array group it loads the group's
        /// name, controller layers and frame range from the layers. For any other layer it clears
        /// the selection flags and name.
        /// </summary>
        private void SelectedLayerChanged(object sender, EventArgs eventArgs)
        {
            ILayer currentLayer = this.selectionService.CurrentLayer;
            ArrayTomoLayerType arrayTomoLayerType = arrayTomoHelper.GetArrayTomoLayerType(currentLayer);

            // A selected tile set is resolved to its parent group, so both cases continue with the
            // same tile array group.
            if (arrayTomoLayerType == ArrayTomoLayerType.TileSetLayer || arrayTomoLayerType == ArrayTomoLayerType.TileArrayGroup)
            {
                ILayerGroup tilesetArrayGroup;
                if (arrayTomoLayerType == ArrayTomoLayerType.TileSetLayer)
                {
                    this.TileArrayGroupSelected = false;
                    this.TilesetSelected = true;
                    tilesetArrayGroup = layersManagerService.FindParent(currentLayer.Guid);
                }
                else
                {
                    this.TilesetSelected = false;
                    this.TileArrayGroupSelected = true;
                    tilesetArrayGroup = currentLayer as ILayerGroup;
                    // Recomputed only when a group is selected. Selecting a single tile set leaves
                    // the previous value in place.
                    AnyTilesetsAcquiredYet = false;
                    foreach (ILayer layer in tilesetArrayGroup.Layers)
                    {
                        if (layer is ITileLayer && ((ITileLayer) layer).HasAcquiredTiles)
                        {
                            AnyTilesetsAcquiredYet = true;
                            break;
                        }
                    }
                }

                // The range assignments further down also set the pending flags and restart the
                // debounce. When the timer fires, the range already matches the frames holding
                // tile sets, so UpdateTilesetCollection finds nothing to add or remove.
                SelectedTileArrayGroup = tilesetArrayGroup.DisplayName;

                UpdateTileLayersController(tilesetArrayGroup);

                // The frame group is found from the selected layer, so its frame count and frame
                // order set the indices used below.
                ILayerGroup frameGroup = arrayTomoHelper.GetFrameGroup(currentLayer);

                // AvailableFrames is assigned before the range, so the LastFrame setter checks
                // against this group's limit. The result is a zero-based maximum index: 10 frames
                // give 9.
                AvailableFrames = frameGroup.Layers.Count - 1;
                // Each setter validates against the other, so FirstFrame drops to 0 first; then
                // neither end is rejected against the previous group's range.
                FirstFrame = 0;
                // If no frame holds a tile set of this group, both searches return 0.
                LastFrame = FindIndexOfLastTileset(frameGroup, tilesetArrayGroup.Guid);
                FirstFrame = FindIndexOfFirstTileset(frameGroup, tilesetArrayGroup.Guid);

                UpdateCanAcquireAllTilesets();
            }
            else
            {
                TilesetSelected = false;
                TileArrayGroupSelected = false;
                SelectedTileArrayGroup = string.Empty;
            }
        }

        /// <summary>
        /// Hands the controller only the group's ITileLayer children, in group order.
        /// </summary>
        private void UpdateTileLayersController(ILayerGroup tilesetArrayGroup)
        {
            List<ILayer> allLayers = tilesetArrayGroup.Layers.ToList();
            List<ITileLayer> tileLayers = new List<ITileLayer>();
            foreach (ILayer layer in allLayers)
            {
                if (layer is ITileLayer)
                {
                    tileLayers.Add(layer as ITileLayer);
                }
            }

            ApplyChangesOption oldVal = this.ApplyChangesMode;
            tileSetPropertyController.UpdateLayersToControl(tileLayers);
            this.ApplyChangesMode = oldVal; //needed because tilelayers get swapped and event subscriptions
        }

        /// <summary>
        /// Compares the moved end of the range with the first or last frame that actually holds one
        /// of the group's tile sets and adds or removes tile sets in the frames in between. Any
        /// exception is logged and shown as an error, not rethrown.
        /// </summary>
        private void UpdateTilesetCollection(RangeSelector selectorMoved)
        {
            try
            {
                // The group is found again from the current selection, so a selection change
                // during the debounce delay redirects the update to the new group.
                ILayerGroup currentTileSetArrayGroup = TilesetSelected
                                                           ? layersManagerService.FindParent(selectionService.CurrentLayer.Guid)
                                                           : selectionService.CurrentLayer as ILayerGroup;
                ILayerGroup frameGroup = arrayTomoHelper.GetFrameGroup(currentTileSetArrayGroup);

                // Lower end: moving FirstFrame up deletes from the frames left behind, and moving
                // it down adds to the newly covered frames.
                if (selectorMoved == RangeSelector.LowerRange)
                {
                    int currentFirstTileset = FindIndexOfFirstTileset(frameGroup, currentTileSetArrayGroup.Guid);
                    if (currentFirstTileset < FirstFrame)
                    {
                        List<int> indeces = new List<int>();
                        // Example: tile sets begin at frame 2 and FirstFrame is now 4, so frames 2
                        // and 3 are listed for removal in ascending order.
                        for (int i = currentFirstTileset; i < FirstFrame; i++)
                        {
                            indeces.Add(i);
                        }
                        RemoveTileSetsInFrames(indeces, frameGroup, currentTileSetArrayGroup);
                    }
                    else if (currentFirstTileset > FirstFrame)
                    {
                        List<int> indeces = new List<int>();
                        // Example: tile sets begin at frame 2 and FirstFrame is now 0, so frames 1
                        // and then 0 are listed, nearest the existing range first.
                        for (int i = currentFirstTileset - 1; i >= FirstFrame; i--)
                        {
                            indeces.Add(i);
                        }
                        AddtileSetsInFrames(indeces, frameGroup, currentTileSetArrayGroup);
                    }
                }
                else
                {
                    // Upper end: moving LastFrame up adds to the new frames, and moving it down
                    // deletes from the frames beyond it.
                    int currentLastTileset = FindIndexOfLastTileset(frameGroup, currentTileSetArrayGroup.Guid);
                    if (currentLastTileset < LastFrame)
                    {
                        List<int> indeces = new List<int>();
                        // Example: tile sets end at frame 5 and LastFrame is now 7, so frames 6
                        // and 7 get new tile sets.
                        for (int i = currentLastTileset + 1; i <= LastFrame; i++)
                        {
                            indeces.Add(i);
                        }
                        AddtileSetsInFrames(indeces, frameGroup, currentTileSetArrayGroup);
                    }
                    else if (currentLastTileset > LastFrame)
                    {
                        List<int> indeces = new List<int>();
                        // Example: tile sets end at frame 5 and LastFrame is now 3, so frames 5
                        // and then 4 are listed for removal.
                        for (int i = currentLastTileset; i > LastFrame; i--)
                        {
                            indeces.Add(i);
                        }
                        RemoveTileSetsInFrames(indeces, frameGroup, currentTileSetArrayGroup);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.WriteException("Error occurred updating the tile set collection. Message: " + ex.Message, "InternalError", "TileSetArrayControlViewModel", ex);
                messageService.ShowError("Error occurred updating the tile set collection. Exception: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Collects this group's tile set in each listed frame, skipping frames without one. If any
        /// of them has acquired tiles, the user must confirm first. On Yes, or when none has data,
        /// they are deleted. On No, nothing is deleted and the range is widened again to cover the
        /// listed frames.
        /// </summary>
        private void RemoveTileSetsInFrames(List<int> frameIndeces, ILayerGroup frameGroup, ILayerGroup currentTileSetArrayGroup)
        {
            List<ITileLayer> layersToRemove = new List<ITileLayer>();
            foreach (int index in frameIndeces)
            {
                IAnnotationLayer frame = (frameGroup.Layers[index] as IAnnotationLayer);
                ITileLayer tileLayer = GetTileLayerFromFrame(frame, currentTileSetArrayGroup.Guid);
                if (tileLayer != null)
                {
                    layersToRemove.Add(tileLayer);
                }
            }

            // Lists only tile sets with acquired tiles in the confirmation, one display name per
            // line.
            string tilesetsWithData = string.Empty;
            bool hasAcqdTilesets = false;
            foreach (ITileLayer tilelayer in layersToRemove)
            {
                if (tilelayer.HasAcquiredTiles)
                {
                    tilesetsWithData = tilesetsWithData + tilelayer.DisplayName + "\n";
                    hasAcqdTilesets = true;
                }
            }

            bool performDelete = true;
            if (hasAcqdTilesets)
            {
                ShowMessageResult answer = messageService.ShowMessage("The following tilesets have acquired data:\n\n" + tilesetsWithData + "\nAre you sure you want to delete these tilesets?", "Confirm Delete", ShowMessageButtons.YesNo);
                performDelete = (answer == ShowMessageResult.Yes);
            }

            if (performDelete)
            {
                // The group is selected again after each deletion, keeping the selection on the
                // group while its children go away.
                foreach (ITileLayer layer in layersToRemove)
                {
                    layersManagerService.DeleteLayer(layer);
                    selectionService.SelectLayer(currentTileSetArrayGroup);
                }
            }
            else
            {
                //Fix frame indeces
                int maxIndex = frameIndeces[0] < frameIndeces[frameIndeces.Count - 1] ? frameIndeces[frameIndeces.Count - 1] : frameIndeces[0];
                int minIndex = frameIndeces[0] > frameIndeces[frameIndeces.Count - 1] ? frameIndeces[frameIndeces.Count - 1] : frameIndeces[0];

                // The list may be ascending or descending, so its two ends give the bounds.
                // Declining removal of frames 2 and 3 after FirstFrame moved to 4 sets FirstFrame
                // back to 2.
                if (FirstFrame > minIndex)
                {
                    FirstFrame = minIndex;
                }

                if (LastFrame < maxIndex)
                {
                    LastFrame = maxIndex;
                }
            }
        }

        /// <summary>
        /// For each listed frame it copies the group's first tile set into that frame at a position
        /// worked out from the frame's origin. When the helper returns a tile set, the selection
        /// moves to its parent.
        /// </summary>
        private void AddtileSetsInFrames(List<int> frameIndeces, ILayerGroup frameGroup, ILayerGroup currentTileSetArrayGroup)
        {
            foreach (int index in frameIndeces)
            {
                IAnnotationLayer frame = (frameGroup.Layers[index] as IAnnotationLayer);
                // The position is recomputed for each frame, because it depends on that frame's
                // origin.
                Position framePosition = FindCorrectPositionOfTilesetInFrame(frame.Origin, currentTileSetArrayGroup);
                ITileLayer firstTileSetInArray = currentTileSetArrayGroup.Layers.First() as ITileLayer;
                ITileLayer newTileSet = arrayTomoHelper.CopyTileSetToFrame(currentTileSetArrayGroup, frame, firstTileSetInArray, framePosition);
                if (newTileSet != null)
                {
                    selectionService.SelectParentLayer(newTileSet);
                }
            }
        }

        /// <summary>
        /// Scans frames from index 0 and returns the first whose cached layer data has an entry
        /// with this group as parent. It returns 0 when none matches and throws on the first layer
        /// that is not an IAnnotationLayer.
        /// </summary>
        private int FindIndexOfFirstTileset(ILayerGroup frameGroup, Guid currentTileSetArrayGroupGuid)
        {
            // A group with no tile set in any frame reads as index 0, the same as one that starts
            // at frame 0.
            int indexOfFrameWithTileset = 0;

            for (int i = 0, l = frameGroup.Layers.Count; i < l; i++)
            {
                IAnnotationLayer frame = (frameGroup.Layers[i] as IAnnotationLayer);
                if (frame != null)
                {
                    ObservableCollection<LayerData> layers = frameLayerDataCache.GetParameters(frame).Layers;
                    if (layers.FirstOrDefault(item => item.ParentLayerGuid == currentTileSetArrayGroupGuid) != null)
                    {
                        indexOfFrameWithTileset = i;
                        break;
                    }
                }
                else
                {
                    throw new Exception("Non-frame layer found in Frame Group.");
                }
            }

            return indexOfFrameWithTileset;
        }

        /// <summary>
        /// The same search as FindIndexOfFirstTileset, run from the last frame backwards. It also
        /// returns 0 when nothing matches.
        /// </summary>
        private int FindIndexOfLastTileset(ILayerGroup frameGroup, Guid currentTileSetArrayGroupGuid)
        {
            int indexOfFrameWithTileset = 0;

            int count = frameGroup.Layers.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                IAnnotationLayer frame = (frameGroup.Layers[i] as IAnnotationLayer);
                if (frame != null)
                {
                    ObservableCollection<LayerData> layers = frameLayerDataCache.GetParameters(frame).Layers;
                    if (layers.FirstOrDefault(item => item.ParentLayerGuid == currentTileSetArrayGroupGuid) != null)
                    {
                        indexOfFrameWithTileset = i;
                        break;
                    }
                }
                else
                {
                    throw new Exception("Non-frame layer found in Frame Group.");
                }
            }

            return indexOfFrameWithTileset;
        }

        /// <summary>
        /// Looks up, in the frame's cached parameters, the entry whose parent is the given group.
        /// It then looks for the layer with that entry's LayerGuid among all layers. It returns
        /// null when the frame has no entries, when no entry belongs to the group, or when the
        /// matching layer is missing or is not an ITileLayer.
        /// </summary>
        private ITileLayer GetTileLayerFromFrame(IAnnotationLayer frame, Guid currentTileSetArrayGroupGuid)
        {
            FrameParameters frameParameters = frameLayerDataCache.GetParameters(frame);
            if(frameParameters.Layers.Count == 0)
            {
                return null;
            }
            LayerData layerData = frameParameters.Layers.FirstOrDefault(item => item.ParentLayerGuid == currentTileSetArrayGroupGuid);
            if (layerData == null)
            {
                return null;
            }
            IEnumerable<ILayer> allLayers = layersManagerService.GetAllLayers();
            ILayer tilesetLayer = allLayers.FirstOrDefault(layer => layer.Guid == layerData.LayerGuid);
            return tilesetLayer as ITileLayer;
        }

        /// <summary>
        /// Keeps a new tile set in the same place relative to its frame as the group's first tile
        /// set is relative to its own frame. The first tile set must be an ITileLayer and every
        /// layer in the frame group must be a frame, or an exception is thrown.
        /// </summary>
        private Position FindCorrectPositionOfTilesetInFrame(Position frameOrigin, ILayerGroup currentTileSetArray)
        {
            ITileLayer firstTileSetInArray = currentTileSetArray.Layers.First() as ITileLayer;
            if (firstTileSetInArray == null)
            {
                throw new Exception("Layer that is in tile set array is not a tile set layer.");
            }
            
            ILayerGroup frameGroup = arrayTomoHelper.GetFrameGroup(currentTileSetArray);
            IAnnotationLayer firstFrame = null;
            foreach (ILayer frame in frameGroup.Layers)
            {
                IAnnotationLayer frameLayer = frame as IAnnotationLayer;
                if (frameLayer != null)
                {
                    ObservableCollection<LayerData> layers = frameLayerDataCache.GetParameters(frameLayer).Layers;
                    if (layers.FirstOrDefault(item => item.LayerGuid == firstTileSetInArray.Guid) != null)
                    {
                        firstFrame = frameLayer;
                        break;
                    }
                }
                else
                {
                    throw new Exception("Layer that is in frame group is not a frame layer.");
                }
            }

            // Offsets from the first tile set's frame. Example: tile set X 10 in a frame at X 4
            // gives an offset of 6, and a target frame at X 20 then gives X 26. Under C#'s lifted
            // operators for nullable structs, a null component in any operand makes that result
            // component null.
            Length? xDiff = firstTileSetInArray.Origin.X - firstFrame.Origin.X;
            Length? yDiff = firstTileSetInArray.Origin.Y - firstFrame.Origin.Y;
            Angle? rDiff = firstTileSetInArray.Origin.R - firstFrame.Origin.R;

            Length? newX = frameOrigin.X + xDiff;
            Length? newY = frameOrigin.Y + yDiff;
            // Z and the last two Position arguments are not offset. Z comes straight from the
            // target frame.
            Length? newZ = frameOrigin.Z;
            Angle? newR = frameOrigin.R + rDiff;


            return new Position(newX, newY, newZ, newR, null, null);

        }

        /// <summary>
        /// Steps FirstFrame or LastFrame by one through their setters, so a step past a bound, such
        /// as FirstFrame below 0 or past LastFrame, is ignored. A step that is accepted starts the
        /// normal debounced update.
        /// </summary>
        private void Increment(object parameter)
        {
            try
            {
                // A parameter that is not an IncrementerOption throws here and is reported through
                // the catch. An option that is unboxed but not one of the four cases does nothing.
                IncrementerOption option = (IncrementerOption) parameter;
                switch (option)
                {
                    case IncrementerOption.DecreaseFirst:
                        FirstFrame = FirstFrame - 1;
                        break;
                    case IncrementerOption.DecreaseLast:
                        LastFrame = LastFrame - 1;
                        break;
                    case IncrementerOption.IncreaseFirst:
                        FirstFrame = FirstFrame + 1;
                        break;
                    case IncrementerOption.IncreaseLast:
                        LastFrame = LastFrame + 1;
                        break;
                }
            }
            catch(Exception ex)
            {
                string errorMessage = "Error occured when trying perform an incremental change to the slider control. Message: " + ex.Message;
                Log.WriteException(errorMessage + "\n\n" + ex, "InternalError", "TileSetArrayControlViewModel", ex);
                messageService.ShowError(errorMessage, "Error");
            }
        }

        /// <summary>
        /// After the user clicks OK, it shows a working dialog and resets tiles on a
        /// BackgroundWorker. The completion handler closes the dialog. Cancel leaves everything
        /// unchanged.
        /// </summary>
        private void ResetContainedTilesets()
        {
            ShowMessageResult answer = messageService.ShowMessage("Confirm acquisition reset.  All tile images will be deleted.", "Reset Acquisition", ShowMessageButtons.OKCancel, ShowMessageImage.Error);
            if (answer == ShowMessageResult.OK)
            {
                resetWorkDialog = messageService.ShowWorkingDialog("Please wait", "Resetting tiles...", false, null);

                resetWorker = new BackgroundWorker();
                resetWorker.DoWork += resetWorker_DoWork;
                resetWorker.RunWorkerCompleted += resetWorker_RunWorkerCompleted;
                resetWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Resets every ITileLayer child of the selection, but only if the selection is a tile
        /// array group. A snapshot of the children is taken first. Errors are logged and shown, so
        /// the completion handler still runs and closes the dialog.
        /// </summary>
        private void resetWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                ILayerGroup currentLayerGroup = selectionService.CurrentLayer as ILayerGroup;
                // The selection is read when the worker runs, not when the user confirmed.
                if (currentLayerGroup != null && arrayTomoHelper.GetArrayTomoLayerType(currentLayerGroup) == ArrayTomoLayerType.TileArrayGroup)
                {
                    IEnumerable<ILayer> layersToReset = currentLayerGroup.Layers.ToList();

                    foreach (ILayer layer in layersToReset)
                    {
                        ITileLayer tileLayer = layer as ITileLayer;
                        if (tileLayer != null)
                        {
                            tileLayer.Reset();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Error occurred trying to reset tile set's acquisition. Message: " + ex.Message, "InternalError", "TileSetArrayControlViewModel", ex);
                messageService.ShowError("Error occurred trying to reset tile set's acquisition. Message: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Closes the dialog opened by ResetContainedTilesets and releases the worker. The next
        /// reset creates a new worker.
        /// </summary>
        private void resetWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            resetWorkDialog.Close();
            resetWorker = null;
        }

        /// <summary>
        /// Prompts for a name, creates a new tile array group from the current group's sample array
        /// and copies each tile set into the frame that holds it, at its existing origin.
        /// Cancelling the prompt stops before anything is created.
        /// </summary>
        private void CopyTilesetArray()
        {
            try
            {
                ILayerGroup currentlyShownTilesetArray = selectionService.CurrentLayer as ILayerGroup;
                ILayerGroup sampleArray = arrayTomoHelper.GetSampleArrayGroup(currentlyShownTilesetArray);

                // The suggested name is the current group's display name followed by " Copy".
                StringPromptResults result = messageService.PromptForString("Tile Set Array Copy",
                                                                            "Enter a name for the new copy of the tile set array",
                                                                            currentlyShownTilesetArray.DisplayName + " Copy");

                if (result.Result == PromptResult.Cancel)
                {
                    return;
                }

                // The new group is created and named before any tile set is copied. An exception
                // while copying leaves it in place with the tile sets copied so far.
                ILayerGroup newTilesetArray = arrayTomoHelper.CreateTileArrayGroup(sampleArray);
                newTilesetArray.DisplayName = result.Value;

                List<ILayer> tilesets = currentlyShownTilesetArray.Layers.ToList();

                foreach (ILayer layer in tilesets)
                {
                    ITileLayer tileLayer = layer as ITileLayer;
                    if (tileLayer != null)
                    {
                        // Each copy goes into the frame that already holds the source tile set, so
                        // the new array covers the same frames as the source.
                        IAnnotationLayer frame = arrayTomoHelper.FindFrameThatHasTileLayer(tileLayer);
                        arrayTomoHelper.CopyTileSetToFrame(newTilesetArray, frame, tileLayer, tileLayer.Origin);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Error occurred trying to copy a tile set array. Message: " + ex.Message, "InternalError", "TileSetArrayControlViewModel", ex);
                messageService.ShowError("Error occurred trying to copy a tile set array. Exception: " + ex.Message, "Error");
            }
        }

        #endregion
    }
}
