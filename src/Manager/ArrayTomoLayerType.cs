namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// The kinds of layer that the plug-in creates; None for any other layer.
    /// </summary>
    public enum ArrayTomoLayerType
    {
        None,
        SampleArrayGroup,
        FrameGroup,
        Frame,
        TileArrayGroup,
        TileSetLayer
    }
}
