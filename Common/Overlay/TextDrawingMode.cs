namespace Common.Overlay
{
    /// <summary>How a text overlay draws its labels: not at all, or all in one batch.</summary>
    public enum TextDrawingMode
    {
        Disabled,
        Batched
    }
}
