namespace Common.Extensions
{
    /// <summary>The mark at the end of a table row.</summary>
    public enum AccessoryType
    {
        None,
        /// <summary>Room for a mark, none shown (rows beside checked ones).</summary>
        Empty,
        Checkmark,
        Disclosure,
        DisclosureIndicator,
        BasicDrillIn
    }
}
