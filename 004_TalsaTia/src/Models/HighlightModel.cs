/*
 * A bindable highlight that mirrors a TalsaTia.APIClient.Highlight, raising property-change
 * notifications so views update when its fields are edited. One constructor copies the API
 * object's snake_case fields in, ToApiObject copies them back out, and Clone goes through the copy
 * constructor, which delegates to Map. Color is derived from ColorAsHex rather than stored.
 */
using Newtonsoft.Json;
using TalsaTia.APIClient;
using TalsaTia.ViewModels;
using System;
using Xamarin.Forms;

namespace TalsaTia.Models
{
    public class HighlightModel : ViewModelBase
    {
          private static readonly Color _defaultColor = Color.FromRgb(180, 180, 180); // grey

        /// <summary>
        /// Each setter raises PropertyChanged only when the value actually differs, so reassigning
        /// the same value causes no view refresh.
        /// </summary>
        private int _id;
        public int Id { get { return _id; } set { if (_id != value) { _id = value; OnPropertyChanged(nameof(Id)); } } }

        private int _reviewId;
        public int ReviewId { get { return _reviewId; } set { if (_reviewId != value) { _reviewId = value; OnPropertyChanged(nameof(ReviewId)); } } }

        private string _reviewStudyTitle;
        public string ReviewStudyTitle { get { return _reviewStudyTitle; } set { if (_reviewStudyTitle != value) { _reviewStudyTitle = value; OnPropertyChanged(nameof(ReviewStudyTitle)); } } }

        private string _text;
        public string Text { get { return _text; } set { if (_text != value) { _text = value; OnPropertyChanged(nameof(Text)); } } }

        private int _startPos;
        public int StartPos { get { return _startPos; } set { if (_startPos != value) { _startPos = value; OnPropertyChanged(nameof(StartPos)); } } }

        private int _endPos;
        public int EndPos { get { return _endPos; } set { if (_endPos != value) { _endPos = value; OnPropertyChanged(nameof(EndPos)); } } }

        private string _colorAsHex;
        /// <summary>
        /// Color has no backing field and is computed from this string, so the setter must also
        /// announce Color or bound views would keep the old colour.
        /// </summary>
        public string ColorAsHex { get { return _colorAsHex; } set { if (_colorAsHex != value) { _colorAsHex = value; OnPropertyChanged(nameof(Color)); OnPropertyChanged(nameof(ColorAsHex)); } } }
        /// <summary>
        /// A null hex is not parsed, and Color.FromHex yields Color.Default for an unparsable string,
        /// so a highlight with no valid hex shows as the grey default instead of an undefined colour.
        /// </summary>
        public Color Color { get { return ColorAsHex == null || Color.FromHex(ColorAsHex) == Color.Default ? _defaultColor : Color.FromHex(ColorAsHex); } }

        private string _categories;
        public string Categories { get { return _categories; } set { if (_categories != value) { _categories = value; OnPropertyChanged(nameof(Categories)); } } }

        private string _labelId;
        public string LabelId { get { return _labelId; } set { if (_labelId != value) { _labelId = value; OnPropertyChanged(nameof(LabelId)); } } }

        /// <summary>
        /// Nullable comparison treats null and null as equal, so clearing an already-null date
        /// raises nothing.
        /// </summary>
        private DateTime?  _createdAt;
        public DateTime? CreatedAt { get { return _createdAt; } set { if (_createdAt != value) { _createdAt = value; OnPropertyChanged(nameof(CreatedAt)); } } }

        private DateTime?  _lastSynced;
        public DateTime? LastSynced { get { return _lastSynced; } set { if (_lastSynced != value) { _lastSynced = value; OnPropertyChanged(nameof(LastSynced)); } } }


        /// <summary>
        /// ReviewShortTitle and IssueTitle are not set by the API constructor, so they stay null
        /// unless assigned separately.
        /// </summary>
        private string _reviewShortTitle;
        public string ReviewShortTitle { get { return _reviewShortTitle; } set { if (_reviewShortTitle != value) { _reviewShortTitle = value; OnPropertyChanged(nameof(ReviewShortTitle)); } } }
        private string _issueTitle;
        public string IssueTitle { get { return _issueTitle; } set { if (_issueTitle != value) { _issueTitle = value; OnPropertyChanged(nameof(IssueTitle)); } } }
        private bool? _isStandardCategory;
        /// <summary>
        /// Newtonsoft skips this property in both directions, so its value never appears in or
        /// comes from JSON.
        /// </summary>
        [JsonIgnore]
        public bool? IsStandardCategory { get { return _isStandardCategory; } set { if (_isStandardCategory != value) { _isStandardCategory = value; OnPropertyChanged(nameof(IsStandardCategory)); } } }


        /// <summary>
        /// With all fields at their defaults (ints 0, strings null), Color resolves to the grey
        /// default.
        /// </summary>
        public HighlightModel() { }

        /// <summary>
        /// Assigning through the properties fires change notifications during construction.
        /// LastSynced stays null when the caller passes nothing.
        /// </summary>
        public HighlightModel(TalsaTia.APIClient.Highlight highlight, DateTime?  lastSynced = null)
        {
            Id = highlight.id;
            ReviewId = highlight.review_id;
            ReviewStudyTitle = highlight.review_study_title;
            Text = highlight.text;
            StartPos = highlight.start_position;
            EndPos = highlight.end_position;
            // This also notifies Color, which is recomputed from the raw hex on every read.
            ColorAsHex = highlight.color;
            Categories = highlight.category;
            LabelId = highlight.label_id;
            CreatedAt = highlight.created_at;
            LastSynced = lastSynced;
        }

        public HighlightModel(HighlightModel HighlightModel)
        {
            // The copy's contents depend entirely on what Map transfers from the source instance.
            this.Map(HighlightModel);
        }

        public HighlightModel Clone() => new HighlightModel(this);

        /// <summary>
        /// Only the API-backed fields are sent. Id, LastSynced, ReviewShortTitle, IssueTitle and
        /// IsStandardCategory are left out, and color is the raw hex even when Color has fallen
        /// back to grey.
        /// </summary>
        public TalsaTia.APIClient.Highlight ToApiObject()
        {
            return new TalsaTia.APIClient.Highlight()
            {
                review_id = this.ReviewId,
                review_study_title = this.ReviewStudyTitle,
                text = this.Text,
                start_position = this.StartPos,
                end_position = this.EndPos,
                color = this.ColorAsHex,
                category = this.Categories,
                label_id = this.LabelId,
                created_at = this.CreatedAt,
            };
        }
    }
}
