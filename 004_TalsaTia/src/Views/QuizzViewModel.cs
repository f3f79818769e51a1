/*
 * Holds an issue for a quiz start screen and tracks whether its reading has been confirmed. Each
 * setter returns early on an unchanged value, otherwise notifying itself and the computed
 * properties that read it, so bound views refresh together.
 */
using TalsaTia.Models;
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class QuizzViewModel : ViewModelBase
    {
        private IssueModel _issueModel = new IssueModel();
        private bool _isReadConfirmed;

        public IssueModel IssueModel
        {
            get { return _issueModel; }
            set
            {
                if (Equals(_issueModel, value))
                    return;

                _issueModel = value;
                // The image is read from the model, so replacing the model also changes
                // IssueImage.
                OnPropertyChanged(nameof(IssueImage));
                OnPropertyChanged(nameof(IssueModel));
            }
        }
        public string IssueImage
        {
            get
            {
                return IssueModel.ImageUrl;
            }
            set
            {
                if(IssueImage == value)
                    return;

                // Writes through to the current model object, and only IssueImage is announced.
                IssueModel.ImageUrl = value;
                OnPropertyChanged(nameof(IssueImage));
            }
        }
        public bool IsReadConfirmed
        {
            get { return _isReadConfirmed; }
            set
            {
                if (_isReadConfirmed == value)
                    return;

                _isReadConfirmed = value;
                OnPropertyChanged(nameof(ReadConfirmedImage));
                OnPropertyChanged(nameof(TakeQuizButtonOpacity));
                OnPropertyChanged(nameof(IsReadConfirmed));
            }
        }

        /// <summary>
        /// The cast gives the conditional a common type, and the other string converts to
        /// ImageSource implicitly.
        /// </summary>
        public ImageSource ReadConfirmedImage => IsReadConfirmed ? (ImageSource)"quiz_start_checked" : "quiz_start_unchecked";
        /// <summary>
        /// The button is fully opaque once reading is confirmed and half transparent before that.
        /// </summary>
        public double TakeQuizButtonOpacity => IsReadConfirmed ? 1 : 0.5;
    }
}
