using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.ArrayTomo;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Example
{
    /// <summary>
    /// The host's part: creates the stand-in services and the plug-in, prints what the panels would
    /// show and reads commands, one a line (see README.md).
    /// </summary>
    public static class Program
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static LayersManagerService layers;
        private static SelectionService selection;
        private static ViewerService viewer;
        private static ApplicationService application;
        private static MessageService messages;
        private static ArrayTomoPlugin plugin;

        public static void Main()
        {
            layers = new LayersManagerService();
            selection = new SelectionService(layers);
            viewer = new ViewerService();
            application = new ApplicationService();
            messages = new MessageService();
            var dispatcher = new DispatcherService();
            var jobDirector = new JobDirector();
            var microscope = new MicroscopeManager { IsConnected = true, CurrentStagePosition = new Position(Length.FromMicrometers(0), Length.FromMicrometers(0), Length.FromMicrometers(0), Angle.FromDegrees(0), null, null) };
            plugin = new ArrayTomoPlugin(messages, selection, layers, viewer, application, new AnnotationManager(layers), new TileLayerManager(layers),
                microscope, dispatcher, new AcquisitionRequestService(layers, jobDirector), jobDirector, new TileLayerCreationService());
            foreach (PropertyInfo viewModel in typeof(ArrayTomoPlugin).GetProperties())
            {
                string name = viewModel.Name;
                ((INotifyPropertyChanged)viewModel.GetValue(plugin)).PropertyChanged += (sender, e) =>
                    Console.WriteLine("  " + name + "." + e.PropertyName + " = " + Format(sender.GetType().GetProperty(e.PropertyName).GetValue(sender)));
            }
            lock (dispatcher.Lock)
                application.CurrentProject = new object();

            string line;
            while (Prompt() && (line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                    continue;
                if (Console.IsInputRedirected)
                    Console.WriteLine("> " + line);
                if (words[0] == "wait")
                {
                    Thread.Sleep(int.Parse(words[1], Invariant));
                    continue;
                }
                lock (dispatcher.Lock)
                {
                    try
                    {
                        Run(words, line);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("! " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
                    }
                }
            }
        }

        private static bool Prompt()
        {
            if (!Console.IsInputRedirected)
                Console.Write("> ");
            return true;
        }

        private static void Run(string[] words, string line)
        {
            switch (words[0])
            {
                case "tree":
                    int number = 0;
                    PrintTree(layers.Root, 0, ref number);
                    return;
                case "select":
                    int index = int.Parse(words[1], Invariant);
                    selection.SelectLayer(index == 0 ? null : layers.GetAllLayers().ElementAt(index - 1));
                    return;
                case "drag":
                    viewer.Drag(new ViewerDragData
                    {
                        X = Number(words[1]) / 1e6,
                        Y = Number(words[2]) / 1e6,
                        Width = Length.FromMicrometers(Number(words[3])),
                        Height = Length.FromMicrometers(Number(words[4])),
                        ViewerRotation = Angle.FromDegrees(words.Length > 5 ? Number(words[5]) : 0)
                    });
                    return;
                case "resize":
                    var tileSet = (TileLayer)selection.CurrentLayer;
                    tileSet.Width = Length.FromMicrometers(Number(words[1]));
                    tileSet.Height = Length.FromMicrometers(Number(words[2]));
                    return;
                case "project":
                    application.CurrentProject = words[1] == "open" ? new object() : null;
                    return;
                case "answer":
                    messages.Answers.Enqueue(line.Substring(line.IndexOf("answer") + 6).Trim());
                    return;
            }

            string[] names = words[0].Split('.');
            PropertyInfo viewModelProperty = typeof(ArrayTomoPlugin).GetProperty(names[0]);
            if (viewModelProperty == null)
                throw new ArgumentException("Unknown command: " + words[0]);
            object viewModel = viewModelProperty.GetValue(plugin);
            if (names.Length == 1)
            {
                foreach (PropertyInfo property in viewModel.GetType().GetProperties().Where(p => p.PropertyType != typeof(RelayCommand)))
                    Console.WriteLine("  " + property.Name + " = " + Format(property.GetValue(viewModel)));
                return;
            }
            PropertyInfo member = viewModel.GetType().GetProperty(names[1]);
            if (member == null)
                throw new ArgumentException("Unknown member: " + words[0]);
            if (member.PropertyType == typeof(RelayCommand))
                ((RelayCommand)member.GetValue(viewModel)).Execute(words.Length > 1 ? Enum.Parse(typeof(IncrementerOption), words[1], true) : null);
            else
                member.SetValue(viewModel, Parse(member.PropertyType, words[1]));
        }

        private static void PrintTree(ILayerGroup group, int depth, ref int number)
        {
            foreach (ILayer layer in group.Layers)
            {
                string text = string.Format("{0,3} {1}{2} [{3}]", ++number, new string(' ', depth * 2), layer.DisplayName,
                    layer is ILayerGroup ? "group" : layer is ITileLayer ? "tile set" : "rectangle");
                var frame = layer as IAnnotationLayer;
                if (frame != null)
                    text += " at " + frame.Origin + ", " + frame.Width + " x " + frame.Height + ", rotation " + frame.Rotation;
                var tiles = layer as ITileLayer;
                if (tiles != null)
                    text += " at " + tiles.Origin + ", " + tiles.Width + " x " + tiles.Height + ", rotation " + tiles.Rotation + (tiles.HasAcquiredTiles ? ", acquired" : ", not acquired");
                Console.WriteLine(text);
                if (layer is ILayerGroup)
                    PrintTree((ILayerGroup)layer, depth + 1, ref number);
            }
        }

        private static double Number(string text)
        {
            return double.Parse(text, Invariant);
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(Angle))
                return Angle.FromDegrees(Number(text));
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, Invariant);
        }

        private static string Format(object value)
        {
            var collection = value as System.Collections.IEnumerable;
            if (collection != null && !(value is string))
                return string.Join(", ", collection.Cast<object>());
            return value == null ? "null" : value is ILayer ? ((ILayer)value).DisplayName : Convert.ToString(value, Invariant);
        }
    }
}
