/*
 * Adds a settings entry to the plugin's main menu. The command's parameter is used as the settings
 * view: it gets a new PluginSettingsViewModel over the shared PluginSettings object as its data
 * context and is then shown in a custom dialog titled for array tomography.
 */
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using System;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    public class PluginMainMenuViewModel : MenuViewModel
    {
        private readonly PluginSettings pluginSettings;

        public RelayCommand PluginSettingsCommand
        {
            get
            {
                if (pluginSettingsCommand == null)
                {
                    pluginSettingsCommand = new RelayCommand(param => ShowSettings(param));
                }
                return pluginSettingsCommand;
            }
        }
        RelayCommand pluginSettingsCommand;


        public PluginMainMenuViewModel(PluginSettings pluginSettings,
            IMessageService messageService, ISelectionService selectionService)
            : base(messageService, selectionService)
        {
            this.pluginSettings = pluginSettings;
        }

        /// <summary>
        /// A parameter that is not a Control throws at the cast, before any dialog opens.
        /// </summary>
        private void ShowSettings(object param)
        {
            Control view = (Control)param;
            // Each time the dialog opens, a new view model wraps the same settings object, so
            // edits land in the shared settings directly.
            view.DataContext = new PluginSettingsViewModel(pluginSettings);
            this.messageService.ShowCustomDialog("Array Tomography Settings", view);
        }
    }
}
