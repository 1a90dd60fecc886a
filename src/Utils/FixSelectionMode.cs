namespace LambdaGUI.Utils
{
    /// <summary>
    /// Where the selection goes after the edited text is replaced: kept inside the edition, a
    /// caret at either end, or the whole edition with the caret on the named side.
    /// </summary>
    public enum FixSelectionMode
    {
        Clamp,
        Left,
        Right,
        AllToLeft,
        AllToRight
    }
}
