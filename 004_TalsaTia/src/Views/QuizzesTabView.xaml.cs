/*
 * Hosts the quizzes tab and hands the loading of its list to QuizzesAllView. It then copies that
 * view's progress figures into its own shared static ViewModel. Each constructed view becomes the
 * stored instance and binds to that same model.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QuizzesTabView : ContentView
    {
        static QuizzesTabView _instance;
        public static QuizzesTabViewModel ViewModel { get; set; } = new QuizzesTabViewModel();

        public QuizzesTabView Instace { get { return _instance; } }
        public QuizzesTabView()
        {
            InitializeComponent();
            // Each newly constructed view replaces the stored one, so Instace returns the most
            // recently created view.
            _instance = this;
            BindingContext = ViewModel;
        }

        [HandleExceptions]
        public static void InitView(bool refreshItems)
        {
            Init(refreshItems);
        }
        [HandleExceptions]
        public static void RefreshView()
        {
            RefreshInit();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void Init(bool refreshItems)
        {
            // Reloads QuizzesAllView with the current filter and then copies its progress, so
            // these two values match the list that was just loaded.
            QuizzesAllView.InitView(ViewModel.IsPassedOnly, refreshItems);
            ViewModel.PercentComplete = QuizzesAllView.ViewModel.PercentComplete;
            ViewModel.QuizzesProgress = QuizzesAllView.ViewModel.QuizzesProgress;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void RefreshInit()
        {
            // Reloads both the passed and the remaining lists, but unlike Init it copies no
            // progress values.
            QuizzesAllView.InitView(true, true);
            QuizzesAllView.InitView(false, true);
        }
        [HandleExceptionsAlert(false)]
        void SubtabLabelClick(object sender, EventArgs e)
        {
            // The filter has to be set before InitView runs, because Init reads IsPassedOnly to
            // choose the list.
            ViewModel.IsPassedOnly = sender == _labelPassed;
            InitView(false);
        }
    }
}
