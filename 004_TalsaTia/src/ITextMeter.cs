/*
 * Contract for measuring text within a width, at a font size, with an optional font name.
 */
namespace TalsaTia
{
    public interface ITextMeter
    {
        double MeasureTextSize( string text, double width, double fontSize, string fontName = null );
    }
}
