namespace TalsaTia.APIClient
{
    /// <summary>
    /// Highlights item model, used internally and in response wrapper
    /// </summary>
    public class HighlightResponse : Highlight
    {
        public HighlightResponse() { }
        /// <summary>
        /// Copies same-named writable properties by reflection. highlight must not be null.
        /// </summary>
        public HighlightResponse(Highlight highlight) {
            ObjectHelpers.Map(this, highlight);
        }
    }
}
