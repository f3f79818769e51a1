/*
 * Holds the quizzes tab state: the issue collections, the passed-or-remaining filter, the colours
 * that follow from that filter, and the progress figures. Every settable property returns early
 * when the new value equals the old one, so bindings are only notified on a real change.
 * IsPassedOnly is the one setter that drives other properties; it also raises change events for
 * the visibility and colour properties derived from it.
 */
using System.Collections.ObjectModel;
using Microsoft.AppCenter.Crashes;
using TalsaTia.Models;
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class QuizzesTabViewModel : ViewModelBase
    {
        ObservableCollection<IssueModel> _issues = new ObservableCollection<IssueModel>();

        ObservableCollection<YearIssuesModel> _issuesByYear;

        ObservableCollection<YearIssuesModel> _issuesByYearPassed;

        bool _isPassedOnly;

        static readonly Color DefaultColor = Color.FromHex("#5694AE");

        int _percentComplete;

        double _quizzesProgress;

        public ObservableCollection<IssueModel> Issues
        {
            get => _issues;
            set
            {
                // Assigning the same collection instance again raises no change event.
                if (Equals(_issues, value))
                    return;

                _issues = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<YearIssuesModel> IssuesByYear
        {
            get => _issuesByYear;
            set
            {
                if (Equals(_issuesByYear, value))
                    return;

                _issuesByYear = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<YearIssuesModel> IssuesByYearPassed
        {
            get => _issuesByYearPassed;
            set
            {
                if (Equals(_issuesByYearPassed, value))
                    return;

                _issuesByYearPassed = value;
                OnPropertyChanged();
            }
        }
        
        public bool IsPassedOnly
        {
            get => _isPassedOnly;
            set
            {
                if (_isPassedOnly == value) 
                    return;
                
                _isPassedOnly = value;
                // The derived properties have no setters of their own, so they must be announced
                // here or the bound tab colours would keep their old values.
                OnPropertyChanged(nameof(IsRemainingVisible));
                OnPropertyChanged(nameof(RemainingTabColor));
                OnPropertyChanged(nameof(RemainingTextColor));
                OnPropertyChanged(nameof(PassedTabColor));
                OnPropertyChanged(nameof(PassedTextColor));
                OnPropertyChanged();
            }
        }
        
        public bool IsRemainingVisible => !IsPassedOnly;
        
        /// <summary>
        /// The tab that is selected gets the filled DefaultColor with white text. With IsPassedOnly
        /// true, PassedTabColor is DefaultColor and PassedTextColor is White, while
        /// RemainingTabColor is White and RemainingTextColor is DefaultColor.
        /// </summary>
        public Color PassedTabColor => !IsPassedOnly
            ? Color.White
            : DefaultColor;
        
        public Color PassedTextColor => !IsPassedOnly
            ? DefaultColor
            : Color.White;
        
        public Color RemainingTabColor => !IsRemainingVisible 
            ? Color.White
            : DefaultColor;
        
        public Color RemainingTextColor => !IsRemainingVisible 
            ? DefaultColor
            : Color.White;

        public int PercentComplete
        {
            get => _percentComplete;
            set
            {
                if (_percentComplete == value) 
                    return;
                
                _percentComplete = value;
                OnPropertyChanged();
            }
        } 

        public double QuizzesProgress
        {
            get => _quizzesProgress;
            set
            {
                // Uses exact double equality, so any change in the value, however small, raises an
                // event.
                if (_quizzesProgress == value) 
                    return;
                
                _quizzesProgress = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Read fresh on each access and never announced, so a bound label only updates when it is
        /// bound again.
        /// </summary>
        public int Year => System.DateTime.Now.Year;

        /// <summary>
        /// Raises a change for IssuesByYear without replacing the collection, so bindings read the
        /// same instance again.
        /// </summary>
        public void Refresh() => OnPropertyChanged(nameof(IssuesByYear));
    }
}
