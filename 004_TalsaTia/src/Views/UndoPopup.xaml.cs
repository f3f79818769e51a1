/*
 * Tracks one undo popup at a time in the static _activePopup slot. Show first hides any current
 * popup and runs its hide action. It then pushes a new popup bound to the given view model and
 * starts a one-shot timer of 4 seconds, or 3 on UWP. Hide clears the slot, optionally invokes
 * OnHideAction, then pops the popup stack. Tapping undo runs UndoAction and hides without
 * OnHideAction.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Services;
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UndoPopup : PopupPage
    {
        public static UndoPopup _activePopup;

        public IUndoPopupViewModel ViewModel => BindingContext as IUndoPopupViewModel;

        public UndoPopup()
        {
            InitializeComponent();
        }


        [HandleExceptionsAlert(false)]
        public static void Show(IUndoPopupViewModel viewModel)
        {
            if (_activePopup != null)
            {
                Hide(callOnHideAction: true);
            }

            var popup = new UndoPopup()
            {
                BindingContext = viewModel,
            };
            _activePopup = popup;


            // The push is not awaited, so Show returns before the popup is displayed.
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(_activePopup, true);

            var seconds = 4;
            if (global::Xamarin.Forms.Device.RuntimePlatform == "UWP")
            {
                seconds = 3;
            }
            Device.StartTimer(TimeSpan.FromSeconds(seconds), () =>
            {
                // This reference check stops a stale timer. If popup A is shown at 0 s and B at 2
                // s, A's timer finds B active at 4 s and leaves it alone, and B's own timer hides
                // it at 6 s.
                if (_activePopup != popup)
                {
                    Logger.Log("Timer triggered, another popup is active");
                    return false;
                }

                Logger.Log("Deleting popup - " + popup.Id);
                Hide(callOnHideAction: true);
                return false;
            });
        }

        public static async void Hide(bool callOnHideAction)
        {
            if (_activePopup == null)
            {
                return;
            }

            try
            {
                if (callOnHideAction)
                {
                    _activePopup.ViewModel?.OnHideAction?.Invoke();
                }

                // The slot is cleared before the first await, so when Show calls Hide without
                // awaiting it, the slot is already empty before the new popup is stored.
                _activePopup = null;

                if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count == 0)
                {
                    return;
                }

                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);
            }
            catch (Exception e)
            {
                Logger.Error("UndoPopup.Hide exception", e);
            }
        }

        private void UndoButton_Tapped(object sender, EventArgs e)
        {
            try
            {
                ViewModel?.UndoAction.Invoke();
                // Passing false skips OnHideAction, so only UndoAction runs after an undo tap.
                Hide(callOnHideAction: false);
            }
            catch (Exception ex)
            {
                Logger.Error("UndoPopup.UndoButton_Tapped exception", ex);
            }
        }

        public interface IUndoPopupViewModel
        {
            string UndoPopupText { get; set; }

            Action UndoAction { get; set; }

            Action OnHideAction { get; set; }
        }
    }
}
