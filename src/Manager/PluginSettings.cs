using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// The plug-in's settings. A change is raised under the setting's own name.
    /// </summary>
    public class PluginSettings : INotifyPropertyChanged
    {
        private bool boolSetting;
        private int intSetting;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool BoolSetting
        {
            get
            {
                return boolSetting;
            }
            set
            {
                if (boolSetting != value)
                {
                    boolSetting = value;
                    OnPropertyChanged("BoolSetting");
                }
            }
        }

        public int IntSetting
        {
            get
            {
                return intSetting;
            }
            set
            {
                if (intSetting != value)
                {
                    intSetting = value;
                    OnPropertyChanged("IntSetting");
                }
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
