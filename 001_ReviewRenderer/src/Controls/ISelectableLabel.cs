/*
 * Defines what a highlightable label must expose: an id, one highlight range with its color, an
 * int sync flag, and methods to clear, apply and re-theme highlights.
 */
namespace ReviewRenderer.Controls
{
    public interface ISelectableLabel
    {
        int LabelId { get; set; }
        int HighlightStart { get; set; }
        int HighlightEnd { get; set; }
        string HighlightColor { get; set; }
        int IsSyncedWithBackend { get; set; }
        void ClearHighlights();
        void HighlightText(int start, int end, string color);
        void OnDarkTheme(bool isDark);
    }
}
