/*
 * Exposes the plugin's settings to a view without keeping its own copy. Both properties read from
 * and write to the shared PluginSettings object, and that object's change notifications are passed
 * on under the same property names.
 */
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    public class PluginSettingsViewModel : ViewModelBase
    {
        private readonly PluginSettings pluginSettings;

        public bool BoolSetting
        {
            get
            {
                return pluginSettings.BoolSetting;
            }
            // No notification is raised here; the view hears about the change only through the
            // settings object's own PropertyChanged event.
            set
            {
                pluginSettings.BoolSetting = value;
            }
        }

        public int IntSetting
        {
            get
            {
                return pluginSettings.IntSetting;
            }
            set
            {
                pluginSettings.IntSetting = value;
            }
        }

        public PluginSettingsViewModel(PluginSettings pluginSettings)
        {
            this.pluginSettings = pluginSettings;
            pluginSettings.PropertyChanged += pluginSettings_PropertyChanged;
        }

        /// <summary>
        /// Forwards each settings change under its original name, so a binding to BoolSetting or
        /// IntSetting refreshes even when the value was changed somewhere other than this view
        /// model.
        /// </summary>
        void pluginSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }
    }
}
