namespace TalsaTia.Views
{
    /// <summary>
    /// Badges a reader can earn. No means no badge.
    /// </summary>
    public enum BadgeType
    {
        No,
        FirstOpened,
        FirstFinished,
        Five,
        Bronze,
        Silver,
        Gold,
        Platinum,
        Diamond,
        Audio,
        Shuffle
    }
}
