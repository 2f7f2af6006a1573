namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// Whether an edit of one tile set applies to that tile set only or to its copies in all frames.
    /// </summary>
    public enum ApplyChangesOption
    {
        SelectedTilesetOnly,
        TilesetsInAllFrames
    }
}
