using System;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// The plug-in's fixed Guid. Tile layers that the plug-in creates carry it as their PluginGuid.
    /// </summary>
    public static class PluginGuidHolder
    {
        public static readonly Guid Guid = new Guid("9a307cf7-cf26-4d5d-a70f-a2ca705655a6");
    }
}
