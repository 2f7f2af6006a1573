// Stand-in of the host application: the services it hands the plug-in, each doing its work in
// memory and printing what the host would show.

using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    public enum ShowMessageButtons
    {
        OKCancel,
        YesNo
    }

    public enum ShowMessageImage
    {
        None,
        Error
    }

    public enum ShowMessageResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public enum PromptResult
    {
        OK,
        Cancel
    }

    public class StringPromptResults
    {
        public PromptResult Result { get; set; }
        public string Value { get; set; }
    }

    public interface IWorkingDialog
    {
        void Close();
    }

    public interface IMessageService
    {
        void ShowError(string message, string title);
        ShowMessageResult ShowMessage(string message, string title, ShowMessageButtons buttons);
        ShowMessageResult ShowMessage(string message, string title, ShowMessageButtons buttons, ShowMessageImage image);
        IWorkingDialog ShowWorkingDialog(string title, string message, bool canCancel, Action cancelled);
        StringPromptResults PromptForString(string title, string message, string defaultValue);
        void ShowCustomDialog(string title, object view);
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
        event EventHandler CurrentLayerChanged;
        void SelectLayer(ILayer layer);
        void SelectParentLayer(ILayer layer);
    }

    public interface ILayersManagerService
    {
        event EventHandler<LayerEventArgs> LayerAdded;
        event EventHandler<LayerEventArgs> LayerBeingRemoved;
        event EventHandler<LayerEventArgs> LayerRemoved;
        ILayerGroup CreateLayerGroup(string name, ILayerGroup parent);
        ILayerGroup FindParent(Guid layerGuid);
        IEnumerable<ILayer> GetAllLayers();
        void DeleteLayer(ILayer layer);
    }

    public interface IViewerService
    {
        ViewerDragData ViewerSelectedDragArea { get; }
        event EventHandler AreaSelectionMade;
        Position ViewCenter { get; }
        void MoveView(Position center, Angle rotation);
    }

    public interface IApplicationService
    {
        object CurrentProject { get; }
        event EventHandler CurrentProjectChanged;
    }

    public interface IAcquisitionRequestService
    {
        void RequestAcquisition(IEnumerable<Guid> tileSets);
    }

    public interface IDispatcherService
    {
        object Invoke(Delegate method, params object[] args);
    }

    public interface ITileLayerCreationService
    {
        void CopySettings(ITileLayer source, ITileLayer target);
    }

    /// <summary>Prints each message; a question or prompt takes the next queued answer.</summary>
    public class MessageService : IMessageService
    {
        public readonly Queue<string> Answers = new Queue<string>();
        public readonly List<string> Shown = new List<string>();

        private void Show(string kind, string title, string message)
        {
            Shown.Add(title + ": " + message);
            Console.WriteLine("[" + kind + "] " + title + ": " + message);
        }

        public void ShowError(string message, string title) { Show("error", title, message); }

        public ShowMessageResult ShowMessage(string message, string title, ShowMessageButtons buttons)
        {
            return ShowMessage(message, title, buttons, ShowMessageImage.None);
        }

        public ShowMessageResult ShowMessage(string message, string title, ShowMessageButtons buttons, ShowMessageImage image)
        {
            Show("question", title, message);
            ShowMessageResult answer = buttons == ShowMessageButtons.YesNo ? ShowMessageResult.No : ShowMessageResult.Cancel;
            if (Answers.Count > 0) Enum.TryParse(Answers.Dequeue(), true, out answer);
            Console.WriteLine("[answer] " + answer);
            return answer;
        }

        public IWorkingDialog ShowWorkingDialog(string title, string message, bool canCancel, Action cancelled)
        {
            Show("working", title, message);
            return new WorkingDialog();
        }

        public StringPromptResults PromptForString(string title, string message, string defaultValue)
        {
            Show("prompt", title, message + " [" + defaultValue + "]");
            var result = Answers.Count > 0
                ? new StringPromptResults { Result = PromptResult.OK, Value = Answers.Dequeue() }
                : new StringPromptResults { Result = PromptResult.Cancel };
            Console.WriteLine("[answer] " + result.Result + " " + result.Value);
            return result;
        }

        public void ShowCustomDialog(string title, object view) { Show("dialog", title, view.GetType().Name); }

        private class WorkingDialog : IWorkingDialog
        {
            public void Close() { Console.WriteLine("[working] closed"); }
        }
    }

    public class SelectionService : ISelectionService
    {
        private readonly ILayersManagerService layers;

        public SelectionService(ILayersManagerService layers) { this.layers = layers; }

        public ILayer CurrentLayer { get; private set; }

        public event EventHandler CurrentLayerChanged;

        public void SelectLayer(ILayer layer)
        {
            CurrentLayer = layer;
            Console.WriteLine("[selection] " + (layer == null ? "nothing" : layer.DisplayName));
            if (CurrentLayerChanged != null) CurrentLayerChanged(this, EventArgs.Empty);
        }

        public void SelectParentLayer(ILayer layer) { SelectLayer(layers.FindParent(layer.Guid)); }
    }

    /// <summary>The layer tree. Top-level layers have no parent.</summary>
    public class LayersManagerService : ILayersManagerService
    {
        public readonly LayerGroup Root = new LayerGroup();

        public event EventHandler<LayerEventArgs> LayerAdded;
        public event EventHandler<LayerEventArgs> LayerBeingRemoved;
        public event EventHandler<LayerEventArgs> LayerRemoved;

        public void Add(ILayer layer, ILayerGroup parent)
        {
            (parent ?? Root).Layers.Add(layer);
            Raise(LayerAdded, layer);
        }

        public ILayerGroup CreateLayerGroup(string name, ILayerGroup parent)
        {
            var group = new LayerGroup { DisplayName = name };
            Add(group, parent);
            return group;
        }

        public ILayerGroup FindParent(Guid layerGuid)
        {
            ILayerGroup parent = new ILayerGroup[] { Root }.Concat(GetAllLayers().OfType<ILayerGroup>()).FirstOrDefault(g => g.Layers.Any(l => l.Guid == layerGuid));
            return parent == Root ? null : parent;
        }

        /// <summary>Every layer in the order of the tree, each group before its layers.</summary>
        public IEnumerable<ILayer> GetAllLayers() { return Walk(Root); }

        /// <summary>A group's layers go first, then the group itself.</summary>
        public void DeleteLayer(ILayer layer)
        {
            var group = layer as ILayerGroup;
            if (group != null) foreach (ILayer child in group.Layers.ToList()) DeleteLayer(child);
            Raise(LayerBeingRemoved, layer);
            (FindParent(layer.Guid) ?? Root).Layers.Remove(layer);
            Console.WriteLine("[layers] deleted " + layer.DisplayName);
            Raise(LayerRemoved, layer);
        }

        private static IEnumerable<ILayer> Walk(ILayerGroup group)
        {
            foreach (ILayer layer in group.Layers.ToList())
            {
                yield return layer;
                if (layer is ILayerGroup) foreach (ILayer inner in Walk((ILayerGroup)layer)) yield return inner;
            }
        }

        private void Raise(EventHandler<LayerEventArgs> handler, ILayer layer)
        {
            if (handler != null) handler(this, new LayerEventArgs(layer));
        }
    }

    public class ViewerService : IViewerService
    {
        public ViewerService()
        {
            ViewCenter = new Position(Length.FromMicrometers(0), Length.FromMicrometers(0), null, null, null, null);
        }

        public ViewerDragData ViewerSelectedDragArea { get; private set; }
        public event EventHandler AreaSelectionMade;
        public Position ViewCenter { get; private set; }
        public Angle ViewRotation { get; private set; }

        public void Drag(ViewerDragData area)
        {
            ViewerSelectedDragArea = area;
            if (AreaSelectionMade != null) AreaSelectionMade(this, EventArgs.Empty);
        }

        public void MoveView(Position center, Angle rotation)
        {
            ViewCenter = center;
            ViewRotation = rotation;
            Console.WriteLine("[view] centre " + center + ", rotation " + rotation);
        }
    }

    public class ApplicationService : IApplicationService
    {
        private object currentProject;

        public object CurrentProject
        {
            get { return currentProject; }
            set
            {
                currentProject = value;
                Console.WriteLine("[project] " + (value == null ? "closed" : "open"));
                if (CurrentProjectChanged != null) CurrentProjectChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler CurrentProjectChanged;
    }

    /// <summary>Acquires the listed tile sets at once while the job runs.</summary>
    public class AcquisitionRequestService : IAcquisitionRequestService
    {
        private readonly ILayersManagerService layers;
        private readonly JobDirector jobDirector;

        public AcquisitionRequestService(ILayersManagerService layers, JobDirector jobDirector)
        {
            this.layers = layers;
            this.jobDirector = jobDirector;
        }

        public void RequestAcquisition(IEnumerable<Guid> tileSets)
        {
            jobDirector.State = JobState.Running;
            foreach (TileLayer tileSet in layers.GetAllLayers().OfType<TileLayer>().Where(l => tileSets.Contains(l.Guid)))
            {
                tileSet.HasAcquiredTiles = true;
                Console.WriteLine("[acquire] " + tileSet.DisplayName);
            }
            jobDirector.State = JobState.Idle;
        }
    }

    /// <summary>Runs the delegate at once, under the lock that the host's command loop holds too.</summary>
    public class DispatcherService : IDispatcherService
    {
        public readonly object Lock = new object();

        public object Invoke(Delegate method, params object[] args)
        {
            lock (Lock) return method.DynamicInvoke(args);
        }
    }

    /// <summary>Copies a tile set's size to another tile set.</summary>
    public class TileLayerCreationService : ITileLayerCreationService
    {
        public void CopySettings(ITileLayer source, ITileLayer target)
        {
            var tileSet = (TileLayer)target;
            tileSet.Width = source.Width;
            tileSet.Height = source.Height;
        }
    }
}
