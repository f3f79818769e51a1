namespace TalsaTia.Views
{
    /// <summary>
    /// Badges a reader can earn. None means no badge.
    /// </summary>
    public enum BadgeType
    {
        None,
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
