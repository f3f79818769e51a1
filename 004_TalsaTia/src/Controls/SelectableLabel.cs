/*
 * A Label that tracks highlighted ranges of its text and stores or removes them through
 * StorageHighlights when a selection finishes. HighlightText adds a range to HighlightsList and
 * records it as the latest HighlightStart and HighlightEnd. OnHighlightDoneCallback handles a
 * finished add or clear and reports it through TrackInAppCenter first. Storage calls are keyed by
 * LabelId and by the review id read from the static ReadReviewPage.ViewModel, which must be set
 * before a callback runs. IsDarkTheme drives the highlight colour, so a theme change notifies both
 * colour properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalsaTia.Models;
using TalsaTia.Views;
using ReviewRenderer.Controls;
using Xamarin.Forms;

namespace TalsaTia.Controls
{
    public class SelectableLabel : Label, ISelectableLabel
    {
        /// <summary>
        /// DefaultColor is the light-theme highlight and also the fallback in
        /// HighlightColorGraphics, while DefaultDarkColor is used in dark theme.
        /// </summary>
        public const string DefaultColor = "#FFF2C8";
        public const string DefaultDarkColor = "#999900";

        public static readonly BindableProperty HighlightStartProperty =
            BindableProperty.Create( "HighlightStart", typeof( int ), typeof( SelectableLabel ), 0, BindingMode.TwoWay );

        public static readonly BindableProperty HighlightEndProperty =
            BindableProperty.Create( "HighlightEnd", typeof( int ), typeof( SelectableLabel ), 0, BindingMode.TwoWay );

        public static readonly BindableProperty IsDarkThemeProperty =
            BindableProperty.Create( "IsDarkTheme", typeof( bool ), typeof( SelectableLabel ), false, BindingMode.TwoWay );

        public static readonly BindableProperty IsSyncedWithBackendProperty =
            BindableProperty.Create( "IsSyncedWithBackend", typeof( int ), typeof( SelectableLabel ), 0, BindingMode.TwoWay );

        /// <summary>
        /// LabelId is a plain field, not bindable, so it cannot be set through a binding. Storage
        /// receives it as a string when deleting and as an int when adding.
        /// </summary>
        private int labelId;

        private List<HighlightData> highlights = new List<HighlightData>();

        /// <summary>
        /// Both actions start as no-ops so they can be invoked before anything is assigned. The
        /// setters still accept null, which is why the tracking call uses ?.Invoke.
        /// </summary>
        private Action<string, bool> trackInAppCenter = ( a, b ) => { };

        private Action onClick = () => { };

        public int HighlightStart
        {
            get => (int)GetValue( HighlightStartProperty );
            set
            {
                if ( HighlightStart == value )
                    return;
                SetValue( HighlightStartProperty, value );
                OnPropertyChanged( nameof( HighlightStart ) );
            }
        }

        public int HighlightEnd
        {
            get => (int)GetValue( HighlightEndProperty );
            set
            {
                if ( HighlightEnd == value )
                    return;
                SetValue( HighlightEndProperty, value );
                OnPropertyChanged( nameof( HighlightEnd ) );
            }
        }

        /// <summary>
        /// The getter ignores any assigned value and always derives the colour from IsDarkTheme.
        /// The setter stores nothing and only raises notifications when the value differs from that
        /// derived colour.
        /// </summary>
        public string HighlightColor
        {
            get => IsDarkTheme ? DefaultDarkColor : DefaultColor;
            set
            {
                if ( string.Equals( HighlightColor, value ) )
                    return;
                OnPropertyChanged( nameof( HighlightColorGraphics ) );
                OnPropertyChanged( nameof( HighlightColor ) );
            }
        }


        /// <summary>
        /// HighlightColor is parsed as a hex string, with DefaultColor used when it is null or
        /// empty.
        /// </summary>
        public Color HighlightColorGraphics
            => string.IsNullOrEmpty( HighlightColor )
                ? Color.FromHex( DefaultColor )
                : Color.FromHex( HighlightColor );

        public bool IsDarkTheme
        {
            get => (bool)GetValue( IsDarkThemeProperty );
            set
            {
                if ( IsDarkTheme == value )
                    return;
                SetValue( IsDarkThemeProperty, value );
                // Both colour properties derive from IsDarkTheme, so bindings to them must be told
                // to re-read when the theme flips.
                OnPropertyChanged( nameof( HighlightColor ) );
                OnPropertyChanged( nameof( HighlightColorGraphics ) );
                OnPropertyChanged( nameof( IsDarkTheme ) );
            }
        }

        public int IsSyncedWithBackend
        {
            get => (int)GetValue( IsSyncedWithBackendProperty );
            set
            {
                if ( IsSyncedWithBackend == value )
                    return;
                SetValue( IsSyncedWithBackendProperty, value );
                OnPropertyChanged( nameof( IsSyncedWithBackend ) );
            }
        }

        public int LabelId
        {
            get => labelId;
            set
            {
                if ( labelId == value )
                    return;
                labelId = value;
                OnPropertyChanged( nameof( LabelId ) );
            }
        }

        public List<HighlightData> HighlightsList
        {
            get => highlights;
            set
            {
                // List equality here is by reference. Mutating the current list through Add or
                // Clear, or assigning the same instance again, raises no HighlightsList
                // notification.
                if ( Equals( highlights, value ) )
                    return;
                highlights = value;
                OnPropertyChanged( nameof( HighlightsList ) );
            }
        }

        public Action<string, bool> TrackInAppCenter
        {
            get => trackInAppCenter;
            set
            {
                if ( Equals( trackInAppCenter, value ) )
                    return;
                trackInAppCenter = value;
                OnPropertyChanged( nameof( TrackInAppCenter ) );
            }
        }

        public Action OnClick
        {
            get => onClick;
            set
            {
                if ( Equals( onClick, value ) )
                    return;
                onClick = value;
                OnPropertyChanged( nameof( OnClick ) );
            }
        }

        /// <summary>
        /// For a clear, the stored highlight at h.Start to h.End is deleted. If storage returns the
        /// deleted entry, h is updated in place to the stored positions and null is returned. For
        /// an add, each stored range comes back shifted down by one with no Text or Color. For
        /// example, StartPos 5 and EndPos 12 become Start 4 and End 11. A null from AddHighlight
        /// yields null.
        /// </summary>
        [HandleExceptionsAlert( true )]
        public List<HighlightData> OnHighlightDoneCallback( HighlightData h )
        {
            // Tracking runs before any storage call, passing the selected text and true for an add
            // or false for a clear, so it is reported even if storage then fails.
            TrackInAppCenter?.Invoke( h.Text, !h.IsClear );

            if ( h.IsClear )
            {
                var deleted = StorageHighlights.DeleteHighlight( h.Start,
                                                                 h.End,
                                                                 ReadReviewPage.ViewModel.ReviewModel.Id,
                                                                 LabelId.ToString() );
                if ( deleted != null )
                {
                    h.Start = deleted.StartPos;
                    h.End = deleted.EndPos;
                }

                return null;
            }

            var added = StorageHighlights.AddHighlight( h.Start,
                                                        h.End,
                                                        ReadReviewPage.ViewModel.ReviewModel.Id,
                                                        h.Text,
                                                        h.Color,
                                                        LabelId );
            if ( added == null )
                return null;

            return added.Select( x => new HighlightData
                                      {
                                          Start = x.StartPos - 1,
                                          End = x.EndPos - 1
                                      } )
                        .ToList();
        }

        [HandleExceptionsAlert( true )]
        public void ClearHighlights()
            => HighlightsList.Clear();

        [HandleExceptionsAlert( true )]
        public void HighlightText( int start, int end, string color )
        {
            // Empty, reversed or zero-ended ranges are ignored. For example, (5,5), (8,3) and
            // (0,0) add nothing, while (3,8) is accepted. A negative start is not rejected.
            if ( start == end || end == 0 || start > end )
                return;

            // HighlightStart and HighlightEnd keep only the most recent range, while
            // HighlightsList accumulates all of them.
            HighlightStart = start;
            HighlightEnd = end;
            // Each entry records the theme colour at the time of the call, so a later theme change
            // does not recolour entries already in the list.
            var themeColor = IsDarkTheme ? DefaultDarkColor : DefaultColor;
            HighlightColor = themeColor;
            HighlightsList.Add( new HighlightData
                                {
                                    Start = start,
                                    End = end,
                                    Color = themeColor
                                } );
        }

        public void OnDarkTheme( bool isDark )
            => IsDarkTheme = isDark;

        /// <summary>
        /// IsClear marks a request to remove a highlight rather than add one. Text is what gets
        /// passed to tracking.
        /// </summary>
        public class HighlightData
        {
            public string Text { get; set; }

            public int Start { get; set; }

            public int End { get; set; }

            public string Color { get; set; }

            public bool IsClear { get; set; }
        }
    }
}
