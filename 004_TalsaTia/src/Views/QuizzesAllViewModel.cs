/*
 * Holds the bindable state for a list of quiz issues: a flat issue collection, two year-grouped
 * collections, two visibility flags and two progress values. Every property setter first compares
 * the new value with the stored one and raises a change notification through the inherited
 * OnPropertyChanged only when they differ. Refresh is the one member that notifies without a value
 * changing, and it does so only for IssuesByYear.
 */
using System;
using TalsaTia.ViewModels;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using TalsaTia.Models;

namespace TalsaTia.Views
{
    public class QuizzesAllViewModel : ViewModelBase
    {
        /// <summary>
        /// Issues starts as an empty collection, while IssuesByYear and IssuesByYearPassed stay
        /// null until assigned, so anything reading those two first sees null.
        /// </summary>
        private ObservableCollection<IssueModel> _issues= new ObservableCollection<IssueModel>();
        public ObservableCollection<IssueModel> Issues
        {
            get { return _issues; }
            set
            {
                // ObservableCollection does not override Equals, so this is a reference check:
                // assigning the same instance raises nothing, while a new instance with identical
                // contents still notifies.
                if (Object.Equals(_issues, value))
                    return;
                _issues = value;
                OnPropertyChanged("Issues");
            }
        }
        private ObservableCollection<YearIssuesModel> _issuesByYear;
        public ObservableCollection<YearIssuesModel> IssuesByYear
        {
            get { return _issuesByYear; }
            set
            {
                if(Object.Equals(_issuesByYear,value))
                    return;
                _issuesByYear = value;
                OnPropertyChanged("IssuesByYear");
            }
        }

        private ObservableCollection<YearIssuesModel> _issuesByYearPassed;
        public ObservableCollection<YearIssuesModel> IssuesByYearPassed
        {
            get { return _issuesByYearPassed; }
            set
            {
                if (Object.Equals(_issuesByYearPassed, value))
                    return;
                _issuesByYearPassed = value;
                OnPropertyChanged("IssuesByYearPassed");
            }
        }

        private bool _isRemainingVisible;
        public bool IsRemainingVisible
        {
            get { return _isRemainingVisible; }
            set
            {
                if (_isRemainingVisible == value)
                    return;
                _isRemainingVisible = value;
                OnPropertyChanged("IsRemainingVisible");
            }
        }

        private bool _isPassedOnly;
        public bool IsPassedOnly
        {
            get { return _isPassedOnly; }
            set
            {
                if (_isPassedOnly == value)
                    return;
                _isPassedOnly = value;
                OnPropertyChanged("IsPassedOnly");
            }
        }

        private int _percentComplete;
        public int PercentComplete
        {
            get { return _percentComplete; }
            set
            {
                if (_percentComplete == value)
                    return;
                _percentComplete = value;
                OnPropertyChanged("PercentComplete");
            }
        }

        private double _quizzesProgress;
        public double QuizzesProgress
        {
            get { return _quizzesProgress; }
            set
            {
                // The double comparison is exact, so even a tiny difference, such as 0.5 versus
                // 0.5000001, raises a notification.
                if (_quizzesProgress == value)
                    return;
                _quizzesProgress = value;
                OnPropertyChanged("QuizzesProgress");
            }
        }

        /// <summary>
        /// The IssuesByYear setter skips reassigning the same instance, so this re-raises the
        /// notification directly and lets bound views re-read the collection after its contents
        /// were changed in place.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged("IssuesByYear");
        }
    }
}
