using MethodBoundaryAspect.Fody.Attributes;
using Xamarin.Forms.Xaml;
using TalsaTia.Services;
using Plugin.StoreReview;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomizeCategoriesPage : ContentPage, IUIBridge, IBackButtonHandler
    {
        private double _width;
        private double _height;
        private List<Frame> _categoryFrames = new List<Frame>();

        public CustomizeCategoriesPage()
        {
            InitializeComponent();
            BindingContext = ViewModel;

            InitUiStructures();
            CreateAndLoadUserCategories();
            UpdateCategoryButtonSizes();

            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
            // Narrow screens under 370 get a smaller title font.
            if (Utils.IsScreenWidthLess(370))
            {
                _titleLabel.FontSize = 16;
            }
        }

        private void InitUiStructures()
        {
            // Frames listed here are the ones resized by ArrangeCategoryFrames.
            _categoryFrames = new List<Frame>
            {
                _frame1, _frame2, _frame3, _frame4, _frame5,
                _frame6, _frame7, _frame8, _frame9, _frame10,
                _frame11, _frame12, _frame13, _frame14, _frame15
            };
        }

        [HandleExceptionsAlert(false)]
        private void CreateAndLoadUserCategories()
        {
            LoadUserCategories();
        }

        private static Category GetCategoryByName(string name)
        {
            return _categories.FirstOrDefault(c => string.Compare(c.Name, name, true) == 0);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Categories are loaded again on every appearance, so selections not saved are
            // replaced by the stored ones.
            CreateAndLoadUserCategories();
            LibraryRootPage.ResetScrollPositionToZero();
        }

        public static void Init(bool isFromSettings = false)
        {
            CustomizeCategoriesPage.ViewModel.IsFromSettings = isFromSettings;
        }

        private async void SaveAndContinue_Clicked(object sender, EventArgs e)
        {
            try
            {
                await SaveCategoriesAsync();
            }
            catch (Exception ex)
            {
                // Any failure while saving or navigating is shown as an alert instead of ending
                // the async void handler with an exception.
                App.Error("Unable to save categories - " + ex.Message, "Oops!", "OK");
            }
        }

#if REPEATED_PIECE // repeats of SaveCategoriesAsync and CheckIfAfterRegistration in CustomizeCategoriesPage.Categories.cs (kept), written against services this project does not have
        private async Task SaveAndContinue()
        {
			// Navigation follows only a successful save; a failed save leaves the user on this
			// page.
			var isSuccess = await UserService.UpdateUserCategoriesInfoAsync(this, _categories);
			if (isSuccess)
			{
				if (ViewModel.IsFromSettings)
				{
					await AppShell.Instance.Navigation.PopModalAsync();
				}
				else
				{
					// The callback is used only when the trial flow runs; otherwise the main page
					// is opened here, so navigation happens once either way.
					bool isAfterRegistration = await CheckIfAfterRegistration(async () => { await AppShell.GotoMainPage(true); });
					if (!isAfterRegistration)
						await AppShell.GotoMainPage(true);
				}
			}
		}

		[HandleExceptions]
		private async Task<bool> CheckIfAfterRegistration(System.Action callBackAfterFinish)
		{
			// Only a user whose status is newly registered is sent to the trial flow, after all
			// open popups are closed.
			if (CustomerService.NewlyCreatedUser?.Status == TalsaTia.APIClient.Model.Status.NEWLY_REGISTERED.Get())
			{
				await PopupNavigation.Instance.PopAllAsync();
				await ActivateTrialService.StartActivateTrialFlowAsync(callBackAfterFinish);
				return true;
			}
			return false;
		}
#endif

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            AppShell.GotoMain();
        }

        private void CategoryButton_Clicked(object sender, EventArgs e)
        {
            Category category = GetCategoryByName(((ImageButton)sender).ClassId);
            // A button whose ClassId matches no category is ignored; names are compared without
            // regard to case.
            if (category == null) return;

            category.IsSelected = !category.IsSelected;

            // Toggle first and count after, so a fourth selection is undone straight away and the
            // limit of three always holds.
            if (_categories.Count(c => c.IsSelected) > 3)
            {
                App.Alert("Please choose 3 categories as a maximum", "Information", "OK");
                category.IsSelected = false;
                return;
            }

            // The save button is enabled only while at least one category is selected.
            ViewModel.IsButtonEnabled = _categories.Any(c => c.IsSelected);
        }

        private void TopHeader_Tapped(object sender, EventArgs e)
        {
            AppShell.Back();
        }

        [HandleExceptions]
        private void ArrangeCategoryFrames(double width)
        {
            if (_height == 0) return;

            // Frame width is a fraction of page height, e.g. height 1000 gives about 60.2, then
            // multiplied by the shared scale; skipped while height is still zero.
            var realSpaceUsedInGridRow = _height / 16.6;
            var scale = Sizing.GetScale();
            _categoryFrames.ForEach(frame => frame.WidthRequest = realSpaceUsedInGridRow * scale);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Device.Idiom != TargetIdiom.Tablet) return;

            // Layout is redone only when the size really changes, since this override can be
            // called many times with the same values.
            if (_width != width || _height != height)
            {
                _width = width;
                _height = height;

                // Landscape removes the back button padding; portrait keeps 10 on every side.
                if (width > height)
                {
                    _backButton.Padding = new Thickness(0);
                }
                else
                {
                    _backButton.Padding = new Thickness(10);
                }
                
                // Frame widths are set only on iOS tablets.
                if (Device.RuntimePlatform == Device.iOS) {
                    ArrangeCategoryFrames(width);
                }
            }
        }

        #region UI decorators (UpdateCategoryButtonSizes / BlockContent / UnblockContent)

        private void UpdateCategoryButtonSizes()
        {
            // Base width and height for each category button, in the order passed to the sizing
            // helpers.
            var categoryButtons = new List<(View, int, int)>
            {
                (category_shoulder, 115, 40), (category_neck, 93, 40), (category_ankle_foot, 135, 40),
                (category_knee, 93, 40), (category_low_back, 117, 40), (category_pain, 90, 40),
                (category_lower_leg, 125, 40), (category_thigh, 95, 40), (category_hip_groin , 132, 40),
                (category_pelvis_sij, 120, 40), (category_thoracic, 115, 40), (category_elbow, 105, 40),
                (category_wrist_hand, 135, 40), (category_head, 100, 40), (category_tendon, 105, 40)
            };

            foreach (var (view, width, height) in categoryButtons)
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    // Tablets use a fixed size 1.3 times the base, truncated, e.g. 115 by 40
                    // becomes 149 by 52.
                    Sizing.SetSize(view, $"{(int)(width * 1.3)}, {(int)(height * 1.3)}");
                }
                else
                {
                    // Other devices size the button relative to the screen from the base width and
                    // height.
                    Sizing.SetSizeRelative(view, $"{width}, {height}");
                }
            }
        }

        void IUIBridge.BlockContent()
        {
            // Busy and enabled state are changed on the main thread, because these calls can come
            // from background work.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = true;
                IsEnabled = false;
            });
        }

        void IUIBridge.UnblockContent()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                IsEnabled = true;
            });
        }

        #endregion

        [HandleExceptions]
        void IBackButtonHandler.Back()
        {
            AppShell.Back();
        }
    }
}
