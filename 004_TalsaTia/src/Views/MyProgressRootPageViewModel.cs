/*
 * Backs a two-tab progress page, where two visibility flags decide which tab is shown. The
 * bindable tap command passes the tapped tab's index to SwitchTab, which hides both tabs,
 * initializes the chosen tab's view, then shows that tab through an action list indexed by tab
 * number. The first tab is visible on construction.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using TalsaTia.ViewModels;
using Xamarin.Forms;
namespace TalsaTia.Views
{
    public class MyProgressRootPageViewModel : ViewModelBase
    {
        private bool _tab1Visible;
        private bool _tab2Visible;
        private ICommand _tabTappedCommand;
        private QuizzesAllViewModel _quizzesAllViewModel = new QuizzesAllViewModel();
        /// <summary>
        /// Indexed by tab number: entry 0 sets Tab1Visible and entry 1 sets Tab2Visible, so any
        /// other index throws when SwitchTab looks it up.
        /// </summary>
        private List<Action> _tabSwitchers;

        public QuizzesAllViewModel QuizzesAllViewModel
        {
            get => _quizzesAllViewModel;
            set
            {
                if (Equals(_quizzesAllViewModel, value)) return;
                _quizzesAllViewModel = value;
                OnPropertyChanged();
            }
        }
        public bool Tab1Visible
        {
            get => _tab1Visible;
            set
            {
                if (_tab1Visible == value) return;
                _tab1Visible = value;
                OnPropertyChanged();
            }
        }
        public bool Tab2Visible
        {
            get => _tab2Visible;
            set
            {
                if (_tab2Visible == value) return;
                _tab2Visible = value;
                OnPropertyChanged();
            }
        }
        public ICommand TabTappedCommand
        {
            get => _tabTappedCommand;
            set
            {
                if (Equals(_tabTappedCommand, value)) return;
                _tabTappedCommand = value;
                OnPropertyChanged();
            }
        }

        public MyProgressRootPageViewModel()
        {
            Title = "My Progress";
            Tab1Visible = true;
            TabTappedCommand = new Command((obj) => { SwitchTab(obj); });
            _tabSwitchers = new List<Action>
            {
                () => { Tab1Visible = true; },
                () => { Tab2Visible = true; },
            };
        }

        [HandleExceptionsAlert(false)]
        public void SwitchTab(object obj)
        {
            // The command parameter is read through its string form, so a parameter of "1" gives
            // index 1 and a non-numeric one makes int.Parse throw.
            var activeTabIndex = int.Parse(obj.ToString());
            // Only index 1 returns early when its tab is already shown, skipping the
            // reinitialization below; tapping index 0 always reinitializes its view.
            if (activeTabIndex == 1 && Tab2Visible) return;
            Tab1Visible = false;
            Tab2Visible = false;
            if (activeTabIndex == 0)
            {
                AchievementsTabView.InitView();
            }
            if (activeTabIndex == 1)
            {
                QuizzesTabView.InitView(true);
            }
            // Both flags were just cleared, so this leaves exactly one tab visible, and its setter
            // raises the property change.
            _tabSwitchers[activeTabIndex].Invoke();
        }
    }
}
