/*
 * Exposes the current selection to the menu and a flag saying whether it belongs to this plugin.
 * The flag is recomputed only inside the CurrentLayer setter, which runs once from the constructor
 * and again on every selection change event.
 */
#region Using Directives

using System;
using System.Windows;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;

#endregion

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.ViewModels
{
    /// <summary>
    /// View model for the menu.
    /// </summary>
    public class MenuViewModel : ViewModelBase
    {
        /// <summary>
        /// Protected so that derived menu view models can reach the same services.
        /// </summary>
        protected readonly IMessageService messageService;
        protected readonly ISelectionService selectionService;
        private ILayer currentLayer;
        private bool isOurLayer;

        public ILayer CurrentLayer
        {
            get
            {
                return currentLayer;
            }
            private set
            {
                if (currentLayer != value)
                {
                    currentLayer = value;
                    // The flag is true only for an ITileLayer whose PluginGuid equals
                    // PluginGuidHolder.Guid, and a null layer gives false.
                    IsOurLayer = (currentLayer != null && currentLayer is ITileLayer && ((ITileLayer)currentLayer).PluginGuid == PluginGuidHolder.Guid);
                    OnPropertyChanged("CurrentLayer");
                }
            }
        }

        public bool IsOurLayer
        {
            get
            {
                return isOurLayer;
            }
            set
            {
                if (isOurLayer != value)
                {
                    isOurLayer = value;
                    OnPropertyChanged("IsOurLayer");
                }
            }
        }

        public MenuViewModel(
           IMessageService messageService,
           ISelectionService selectionService)
        {
            this.messageService = messageService;
            this.selectionService = selectionService;
            selectionService.CurrentLayerChanged += selectionService_CurrentLayerChanged;
            // The initial read covers a selection made before this view model subscribed, which
            // raises no change event for it.
            CurrentLayer = selectionService.CurrentLayer;
        }

        private void selectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            CurrentLayer = selectionService.CurrentLayer;
        }
    }
}
