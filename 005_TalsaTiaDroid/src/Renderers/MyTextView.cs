/*
 * Provides Android renderers for two selectable label controls. SelectableLabel is drawn by a
 * TextView subclass whose text-selection menu offers only Highlight and Clear. Each action is
 * reported to the label through its callback, and highlights are painted as background-color spans
 * over the text. SimpleSelectableLabel uses a stock selectable TextView that carries only text,
 * color, font style and size. In both renderers the native view is configured in OnElementChanged
 * and then kept in step with element property changes.
 */
using Android.Content;
using Android.Text;
using Android.Views;
using TalsaTia.Controls;
using TalsaTia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Platform.Android;
using ISpannable = Android.Text.ISpannable;
using Color = Android.Graphics.Color;

[assembly: Xamarin.Forms.ExportRenderer(typeof(SelectableLabel), typeof(TalsaTia.Droid.Renderers.AndroidSelectableLabelRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(SimpleSelectableLabel), typeof(TalsaTia.Droid.Renderers.SimpleSelectableLabelRenderer))]

namespace TalsaTia.Droid.Renderers
{ 
    /// <summary>
    /// Holds a back-reference to its SelectableLabel; the highlight methods read colors and the
    /// highlight list from it and report actions through its OnHighlightDoneCallback.
    /// </summary>
    public class MyTextView : global::Android.Widget.TextView
    {
        public SelectableLabel SelectableLabel { get; set; }
        /// <summary>
        /// Menu item ids for the custom actions. OnCreateActionMode adds items with them,
        /// OnPrepareActionMode keeps only them, and HandleMenuClick branches on them.
        /// </summary>
        private const int CLEAR = 111;
        private const int HIGHLIGHT = 222;

        public MyTextView(Context context) : base(context)
        {
            // Set at construction, so any text selection in this view opens the custom menu.
            CustomSelectionActionModeCallback = new SelectionMenuCallback(this);
        }

        private class SelectionMenuCallback : ActionMode.Callback2
        {
            private MyTextView _parent;
            public SelectionMenuCallback(MyTextView parent)
            {
                _parent = parent;
            }

            /// <summary>
            /// Removes each item the system added to the selection menu. The loop ends when GetItem
            /// throws past the last index. After a removal the index is not advanced, because later
            /// items shift into that slot. Example: for Copy, Highlight, Clear, SelectAll, Copy
            /// goes at index 0, Highlight and Clear are kept at 0 and 1, SelectAll goes at 2, and
            /// GetItem(2) then throws.
            /// </summary>
            public override bool OnPrepareActionMode(ActionMode mode, IMenu menu)
            {
                var index = 0;
                while (true)
                {
                    try
                    {
                        var item = menu.GetItem(index);
                        var itemId = item.ItemId;
                        if (itemId != HIGHLIGHT && itemId != CLEAR)
                        {
                            menu.RemoveItem(itemId);
                            continue;
                        }
                    }
                    catch
                    {
                        break;
                    }
                    index++;
                }

                return true;
            }

            public override bool OnActionItemClicked(ActionMode mode, IMenuItem item)
            {
                _parent.HandleMenuClick(item.ItemId);
                // Finishing the mode closes the menu and selection handles after the action is
                // handled.
                mode.Finish();

                return true;
            }


            public override bool OnCreateActionMode(ActionMode mode, IMenu menu)
            {
                menu.Add(0, HIGHLIGHT, 0, "Highlight");
                menu.Add(0, CLEAR, 0, "Clear");
                return true;
            }

            public override void OnDestroyActionMode(ActionMode mode)
            { }
        }

        /// <summary>
        /// Applies a Highlight or Clear action to the selected range, or to the whole text when the
        /// view is not focused. The range is passed to the element's callback. For a Highlight, if
        /// the callback returns a non-empty list, that whole list is redrawn; otherwise one span is
        /// added locally over the range.
        /// </summary>
        [HandleExceptions]
        private void HandleMenuClick(int id)
        {
            var start = 0;
            var end = Text.Length;

            if (IsFocused)
            {
                // Selection ends are reversed when the user drags backwards, so min and max put
                // them in order. Max with 0 covers the -1 that TextView reports when nothing is
                // selected. Example: start 10 and end 4 become the range 4 to 10.
                start = Math.Max(0, Math.Min(SelectionStart, SelectionEnd));
                end = Math.Max(0, Math.Max(SelectionStart, SelectionEnd));
            }

            var selText = Text.Substring(start, end - start);

            var isClear = id == CLEAR;
            // Start and End are stored one above the zero-based view offsets; for example,
            // selection 4 to 10 is passed as 5 to 11.
            var highlight = new SelectableLabel.HighlightData()
            {
                Text = selText,
                Start = start + 1,
                End = end + 1,
                Color = SelectableLabel.HighlightColor,
                IsClear = isClear
            };

            // Null when no element is set or when the callback returns null.
            var highlights = SelectableLabel?.OnHighlightDoneCallback(highlight);

            if (isClear)
            {
                // Reads back the callback's possibly adjusted range, shifting it down by one; a
                // returned Start of 5 maps to offset 4.
                if (end != highlight.End - 1 || start != highlight.Start - 1)
                {
                    // parent update did some other change, e.g. diff, single highlight add/remove,...
                    end = highlight.End - 1;
                    start = highlight.Start - 1;
                }
            }

            // Resetting TextFormatted to plain text drops all existing spans, so the view shows
            // exactly the returned list instead of adding one more span.
            if (!isClear && highlights != null && highlights.Any())
            {
                // Taka san da pokasem sve highlite
                TextFormatted = new SpannableStringBuilder(Text);
                RedrawHighlights(highlights);
                return;
            }

            // I dalje ovde skontam da nista nije registrovalo
            SpannableStringBuilder text = new SpannableStringBuilder(TextFormatted);
            Xamarin.Forms.Color myHlColor = SelectableLabel.HighlightColorGraphics;
            if (id == HIGHLIGHT)
            {
                text.SetSpan(new Android.Text.Style.BackgroundColorSpan(myHlColor.ToAndroid()), start, end,
                    SpanTypes.ExclusiveExclusive);
            }
            else if (id == CLEAR)
            {
                // Clear lays a transparent background span over the range; spans added earlier are
                // not removed.
                text.SetSpan(new Android.Text.Style.BackgroundColorSpan(Color.Transparent), start, end,
                    SpanTypes.ExclusiveExclusive);
            }
            // Assigning TextFormatted is what makes the view show the new spans.
            TextFormatted = text;
        }

        /// <summary>
        /// Adds one background-color span from start to end over the current formatted text, taking
        /// its color from the element's HighlightColorGraphics. Existing spans are kept, so
        /// repeated calls stack.
        /// </summary>
        [HandleExceptionsAlert(true)]
        public void DoHighlightText(int start, int end, string colorHex)
        {
            SpannableStringBuilder text = new SpannableStringBuilder(TextFormatted);
            Xamarin.Forms.Color myHlColor = SelectableLabel.HighlightColorGraphics;
            text.SetSpan(new Android.Text.Style.BackgroundColorSpan(myHlColor.ToAndroid()), start, end, SpanTypes.ExclusiveExclusive);
            TextFormatted = text;
        }

        /// <summary>
        /// Rebuilds the text from the element's plain text, dropping existing spans, and lays a
        /// transparent span over the range. The call is ignored for an empty or reversed range, an
        /// end at or below 0, or missing text. A negative start is raised to 0, and an end at or
        /// past the length is pulled to the last index; for example, end 50 on 40 characters
        /// becomes 39.
        /// </summary>
        [HandleExceptionsAlert(true)]
        internal void SetTransparentBackground(int highlightStart, int highlightEnd)
        {
            if (highlightStart == highlightEnd || highlightEnd <= 0 || highlightEnd <= 0 || highlightEnd < highlightStart || SelectableLabel?.Text == null)
                return;

            SpannableStringBuilder text = new SpannableStringBuilder(SelectableLabel.Text);
            if (highlightStart <= 0)
                highlightStart = 0;
            if (highlightEnd >= Text.Length)
                highlightEnd = Text.Length - 1;
            text.SetSpan(new Android.Text.Style.BackgroundColorSpan(Color.Transparent), highlightStart, highlightEnd, SpanTypes.ExclusiveExclusive);
            TextFormatted = text;
        }

        /// <summary>
        /// Repaints each entry of the element's HighlightsList over the current text and does
        /// nothing for a null or empty list. Spans already shown are kept.
        /// </summary>
        public void RedrawHighlights()
        {
            var selectableLabel = SelectableLabel;
            var highlights = selectableLabel.HighlightsList;

            if (highlights == null || !highlights.Any()) return;

            foreach (var sel in selectableLabel.HighlightsList)
            {
                DoHighlightText(sel.Start, sel.End, selectableLabel.HighlightColor);
            }
        }

        /// <summary>
        /// Paints each given highlight over the current formatted text; HandleMenuClick resets the
        /// text to plain before calling this, so only these highlights show.
        /// </summary>
        [HandleExceptionsAlert(true)]
        public void RedrawHighlights(List<SelectableLabel.HighlightData> highlights)
        {
            foreach (var highlight in highlights)
            {
                DoHighlightText(highlight.Start, highlight.End, SelectableLabel.HighlightColor);
            }
        }
    }

    /// <summary>
    /// Hosts a MyTextView for a SelectableLabel. The view is built in OnElementChanged and updated
    /// from property changes afterwards.
    /// </summary>
    public class AndroidSelectableLabelRenderer : Xamarin.Forms.Platform.Android.ViewRenderer<SelectableLabel, MyTextView>
    {
        public AndroidSelectableLabelRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// The same view passed to SetNativeControl; the property-change handlers write to this
        /// field rather than to Control.
        /// </summary>
        private MyTextView textView;

        private void DoOnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<SelectableLabel> e)
        {
            SelectableLabel selectableLabel = Element;

            // A view is created only when no native control exists yet; on later element changes
            // the view in the field is reconfigured for the new element.
            if (Control == null)
            {
                textView = new MyTextView(Context);
            }
            // Set before any highlight call, because those methods read colors and lists through
            // this reference.
            textView.SelectableLabel = selectableLabel;

            textView.Enabled = true;
            textView.Focusable = true;
            textView.LongClickable = true;
            textView.SetTextIsSelectable(true);
            textView.Text = selectableLabel.Text;

            textView.SetTextColor(selectableLabel.TextColor.ToAndroid());

            // Runs after Text is assigned because it clamps the range against the view's text
            // length.
            textView.SetTransparentBackground(selectableLabel.HighlightStart, selectableLabel.HighlightEnd);

            // Adds 9 pixels of extra space between lines and keeps the line-height multiplier at
            // 1.
            textView.SetLineSpacing(9, 1);

            textView.Click += (sender, args) => { selectableLabel.OnClick?.Invoke(); };

            switch (selectableLabel.FontAttributes)
            {
                case Xamarin.Forms.FontAttributes.None:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Normal);
                    break;
                case Xamarin.Forms.FontAttributes.Bold:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
                    break;
                case Xamarin.Forms.FontAttributes.Italic:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Italic);
                    break;
                case Xamarin.Forms.FontAttributes.Italic | Xamarin.Forms.FontAttributes.Bold:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Italic);
                    break;
                default:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Normal);
                    break;
            }

            // Only an exact Underline value sets the flag; any other decoration leaves the paint
            // flags unchanged.
            if (selectableLabel.TextDecorations == Xamarin.Forms.TextDecorations.Underline)
                textView.PaintFlags = Android.Graphics.PaintFlags.UnderlineText;

            // When formatted spans exist, they replace the plain text set above.
            if (selectableLabel.FormattedText?.Spans is { } && selectableLabel.FormattedText.Spans.Any() == true)
                ProcessFormattedText();

            // TextSize on a TextView is in scaled pixels, so FontSize is applied as sp.
            textView.TextSize = (float)selectableLabel.FontSize;

            // Highlights are drawn last because setting the text and the formatted spans both
            // replace TextFormatted and would drop earlier highlight spans.
            textView.RedrawHighlights();

            SetNativeControl(textView);
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<SelectableLabel> e)
        {
            // Any exception from the base call or from setup is logged and not rethrown.
            try
            {
                base.OnElementChanged(e);
                DoOnElementChanged(e);
            }
            catch (Exception ex)
            {
                Logger.Log("AndroidSelectableLabelRenderer.OnElementChanged", ex);
            }
        }

        /// <summary>
        /// Joins the element's formatted spans into one string and reapplies each span's style over
        /// its character range, tracked by running start and end offsets. Example: 'Hi ' in Bold
        /// and 'there' in Italic give 'Hi there', with Bold over 0 to 3 and Italic over 3 to 8.
        /// Each span gets one style, tested in this order: exact Bold, exact Italic, both flags,
        /// Underline, then Normal. An underlined bold span therefore shows only bold.
        /// </summary>
        [HandleExceptions]
        private void ProcessFormattedText()
        {
            var selectableLabel = Element;

            string convertedText = string.Join("", selectableLabel.FormattedText.Spans.Select(s => s.Text));
            SpannableStringBuilder convertedTextWithSpans = new SpannableStringBuilder(convertedText);

            var start = 0;
            var end = 0;

            foreach (Xamarin.Forms.Span span in selectableLabel.FormattedText.Spans)
            {
                end += span.Text.Length;
                int length = span.Text.Length;
                if (span.FontAttributes == Xamarin.Forms.FontAttributes.Bold)
                {
                    convertedTextWithSpans.SetSpan(new Android.Text.Style.StyleSpan(Android.Graphics.TypefaceStyle.Bold), start, end, SpanTypes.ExclusiveExclusive);
                }
                else if (span.FontAttributes == Xamarin.Forms.FontAttributes.Italic)
                {
                    convertedTextWithSpans.SetSpan(new Android.Text.Style.StyleSpan(Android.Graphics.TypefaceStyle.Italic), start, end, SpanTypes.ExclusiveExclusive);
                }
                else if ((span.FontAttributes & Xamarin.Forms.FontAttributes.Italic) != 0 && (span.FontAttributes & Xamarin.Forms.FontAttributes.Bold) != 0)
                {
                    convertedTextWithSpans.SetSpan(new Android.Text.Style.StyleSpan(Android.Graphics.TypefaceStyle.BoldItalic), start, end, SpanTypes.ExclusiveExclusive);
                }
                else if (span.TextDecorations == Xamarin.Forms.TextDecorations.Underline)
                {
                    convertedTextWithSpans.SetSpan(new Android.Text.Style.UnderlineSpan(), start, end, SpanTypes.ExclusiveExclusive);
                }
                else
                {
                    convertedTextWithSpans.SetSpan(new Android.Text.Style.StyleSpan(Android.Graphics.TypefaceStyle.Normal), start, end, SpanTypes.ExclusiveExclusive);
                }
                start += length;
            }

            // Replaces whatever text was set earlier with the styled string.
            textView.TextFormatted = convertedTextWithSpans;
        }

        /// <summary>
        /// Pushes text, color and font changes to the view after setup, and repaints highlights
        /// when the element raises IsDarkTheme or IsSyncedWithBackend.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (Control == null || Element == null)
            {
                return;
            }

            if (e.PropertyName == Xamarin.Forms.Label.TextProperty.PropertyName)
            {
                // Null becomes empty text. Setting plain Text discards the highlight spans, which
                // are repainted only on the theme or sync notifications.
                textView.Text = Element.Text ?? "";
            }
            else if (e.PropertyName == Xamarin.Forms.Label.TextColorProperty.PropertyName)
            {
                textView.SetTextColor(Element.TextColor.ToAndroid());
            }
            else if (e.PropertyName == Xamarin.Forms.Label.FontAttributesProperty.PropertyName
                     || e.PropertyName == Xamarin.Forms.Label.FontSizeProperty.PropertyName)
            {
                switch (Element.FontAttributes)
                {
                    case Xamarin.Forms.FontAttributes.None:
                        textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Normal);
                        break;
                    case Xamarin.Forms.FontAttributes.Bold:
                        textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
                        break;
                    case Xamarin.Forms.FontAttributes.Italic:
                        textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Italic);
                        break;
                    default:
                        textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Normal);
                        break;
                }

                // Font size changes share this branch, so the typeface is reapplied together with
                // the size.
                textView.TextSize = (float)Element.FontSize;
            }
            else if (e.PropertyName == "IsDarkTheme" || e.PropertyName == "IsSyncedWithBackend")
            {
                textView.RedrawHighlights();
            }
        }
    }

    /// <summary>
    /// Same setup as the selectable-label renderer but without highlights, formatted text,
    /// underline or click handling, on a stock TextView.
    /// </summary>
    public class SimpleSelectableLabelRenderer : Xamarin.Forms.Platform.Android.ViewRenderer<SimpleSelectableLabel, global::Android.Widget.TextView>
    {
        public SimpleSelectableLabelRenderer(Context context) : base(context)
        {
        }

        private global::Android.Widget.TextView textView;

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<SimpleSelectableLabel> e)
        {
            base.OnElementChanged(e);

            SimpleSelectableLabel label = Element;
            // Nothing is built while the renderer is detaching and has no element.
            if (label == null)
            {
                return;
            }

            if (Control == null)
            {
                textView = new global::Android.Widget.TextView(Context);
            }

            textView.Enabled = true;
            textView.Focusable = true;
            textView.LongClickable = true;
            textView.SetTextIsSelectable(true);
            textView.Text = label.Text;

            textView.SetTextColor(label.TextColor.ToAndroid());

            switch (label.FontAttributes)
            {
                case Xamarin.Forms.FontAttributes.None:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Normal);
                    break;
                case Xamarin.Forms.FontAttributes.Bold:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
                    break;
                case Xamarin.Forms.FontAttributes.Italic:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Italic);
                    break;
                default:
                    textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Normal);
                    break;
            }

            textView.TextSize = (float)label.FontSize;
            SetNativeControl(textView);
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == SimpleSelectableLabel.TextProperty.PropertyName)
            {
                // Blank or whitespace-only text is skipped, so the view keeps showing its previous
                // value.
                if (Control != null && Element != null && !string.IsNullOrWhiteSpace(Element.Text))
                {
                    textView.Text = Element.Text;
                }
            }
            else if (e.PropertyName == SimpleSelectableLabel.TextColorProperty.PropertyName)
            {
                if (Control != null && Element != null)
                {
                    textView.SetTextColor(Element.TextColor.ToAndroid());
                }
            }
            else if (e.PropertyName == SimpleSelectableLabel.FontAttributesProperty.PropertyName 
                     || e.PropertyName == SimpleSelectableLabel.FontSizeProperty.PropertyName)
            {
                if (Control != null && Element != null)
                {
                    switch (Element.FontAttributes)
                    {
                        case Xamarin.Forms.FontAttributes.None:
                            textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Normal);
                            break;
                        case Xamarin.Forms.FontAttributes.Bold:
                            textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
                            break;
                        case Xamarin.Forms.FontAttributes.Italic:
                            textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Italic);
                            break;
                        default:
                            textView.SetTypeface(null, Android.Graphics.TypefaceStyle.Normal);
                            break;
                    }

                    textView.TextSize = (float)Element.FontSize;
                }
            }
        }
    }
}
