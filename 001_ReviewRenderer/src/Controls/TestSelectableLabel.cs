/*
 * A Xamarin.Forms Label subclass that carries a highlight range as two bindable int properties,
 * plus an id and a callback that receives a HighlightData describing a finished highlight or
 * clear.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ReviewRenderer.Controls
{
    // Fast fix for selection (https://github.com/xamarin/Xamarin.Forms/issues/1641). There should be better implementation, using device-specific controls
    public class TestSelectableLabel : Label
    {
        /// <summary>
        /// Payload handed to OnHighlightDone: the selected text with its Start and End positions,
        /// and IsClear to mark a clear rather than a new highlight.
        /// </summary>
        public class HighlightData
        {
            public string Text { get; set; }
            public int Start { get; set; }
            public int End { get; set; }
            public bool IsClear { get; set; }
        }

        /// <summary>
        /// Both properties default to 0 and bind one-way, so a bound source pushes values into the
        /// label but changes made on the label are not written back.
        /// </summary>
        public static readonly BindableProperty HighlightStartProperty = BindableProperty.Create(nameof(HighlightStart), typeof(int), typeof(TestSelectableLabel), 0, BindingMode.OneWay);

        public static readonly BindableProperty HighlightEndProperty = BindableProperty.Create(nameof(HighlightEnd), typeof(int), typeof(TestSelectableLabel), 0, BindingMode.OneWay);

        public int HighlightStart
        {
            get { return (int)(GetValue(HighlightStartProperty)); }
            set { SetValue(HighlightStartProperty, value); }
        }

        public int HighlightEnd
        {
            get { return (int)(GetValue(HighlightEndProperty)); }
            set { SetValue(HighlightEndProperty, value); }
        }

        public int LabelId { get; set; }

        /// <summary>
        /// Starts as an empty lambda, so invoking it before a handler is assigned does nothing
        /// instead of throwing.
        /// </summary>
        public Action<HighlightData> OnHighlightDone { get; set; } = (e) => { };
    }
}
