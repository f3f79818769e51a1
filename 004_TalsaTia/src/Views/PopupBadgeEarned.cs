/*
 * Shows a popup announcing an earned badge, with text, image and buttons chosen by the badge type.
 * Show builds a PopupBadgeEarnedViewModel for the given BadgeType, makes it the BindingContext of
 * a new page, stores that page in the static _activePopup and pushes it onto the Rg.Plugins popup
 * stack. The view model turns the single BadgeType into an image name, a title, a description, a
 * button label and visibility flags for the XAML bindings. The OK and close handlers clear
 * _activePopup and pop every open popup; OK then opens the badges screen except for Shuffle and
 * FirstOpened. Sharing reads the badge type through the static ViewModel property, so it depends
 * on _activePopup still being set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
public class PopupBadgeEarnedViewModel : ViewModelBase
{
    BadgeType _BadgeType;
    public BadgeType BadgeType
    {
        get => _BadgeType;
        set
        {
            // Returning early on an unchanged value keeps bindings from refreshing for nothing.
            if (_BadgeType == value)
                return;

            _BadgeType = value;

            // Every derived property below is computed from BadgeType and has no setter, so each
            // one must be raised here or bound views would keep the old image, title and flags.
            OnPropertyChanged(nameof(IsAdvancedBadge));
            OnPropertyChanged(nameof(IsFirstBadge));
            OnPropertyChanged(nameof(IsShowShareBadge));
            OnPropertyChanged(nameof(ButtonLabel));
            OnPropertyChanged(nameof(BadgeImage));
            OnPropertyChanged(nameof(BadgeTitle));
            OnPropertyChanged(nameof(NextBadgeDescription));
            OnPropertyChanged(nameof(BadgeType));
        }
    }

    /// <summary>
    /// A badge counts as advanced when it is none of these six values; for example Bronze gives
    /// true and Five gives false.
    /// </summary>
    public bool IsAdvancedBadge
        => BadgeType != BadgeType.FirstOpened
           && BadgeType != BadgeType.FirstFinished
           && BadgeType != BadgeType.None
           && BadgeType != BadgeType.Five
           && BadgeType != BadgeType.Audio
           && BadgeType != BadgeType.Shuffle;

    public bool IsFirstBadge => !IsAdvancedBadge;
    /// <summary>
    /// This compares the enum's underlying numbers, so any value whose number lies between Bronze
    /// and Diamond counts as shareable.
    /// </summary>
    public bool IsShowShareBadge => BadgeType >= BadgeType.Bronze && BadgeType <= BadgeType.Diamond;

    public string ButtonLabel
    {
        get
        {
            // Audio gives "My Progress", FirstOpened and Shuffle give "Got it", and everything
            // else, None included, gives "My Badges". The "Got it" cases match the two badges for
            // which OkButtonHandler skips opening the badges screen.
            return BadgeType == BadgeType.Audio
                ? "My Progress"
                : BadgeType == BadgeType.FirstOpened || BadgeType == BadgeType.Shuffle
                    ? "Got it"
                    : "My Badges";
        }
    }

    public string BadgeImage
    {
        get
        {
            // None and any value not listed fall through to the empty badge image.
            switch (BadgeType)
            {
                case BadgeType.FirstOpened:
                    return "achievements_badge_listen";
                case BadgeType.FirstFinished:
                    return "achievements_badge_first";
                case BadgeType.Five:
                    return "achievements_badge_five";
                case BadgeType.Bronze:
                    return "achievements_badge_bronze";
                case BadgeType.Silver:
                    return "achievements_badge_silver";
                case BadgeType.Gold:
                    return "achievements_badge_gold";
                case BadgeType.Platinum:
                    return "achievements_badge_platinum";
                case BadgeType.Diamond:
                    return "achievements_badge_diamond";
                case BadgeType.Audio:
                    return "achievements_badge_attention_listen";
                case BadgeType.Shuffle:
                    return "achievements_shuffle";
                default:
                    return "achievements_badge_empty";
            }
        }
    }

    public string BadgeTitle {
        get {
            // Values not listed, None included, get an empty title.
            switch(BadgeType) {
                case BadgeType.FirstOpened:
                    return "Learn on the go";
                case BadgeType.FirstFinished:
                    return "Congratulations on finishing your first review!";
                case BadgeType.Five:
                    return "Halfway there!";
                case BadgeType.Bronze:
                    return "Bronze Badge";
                case BadgeType.Silver:
                    return "Silver Badge";
                case BadgeType.Gold:
                    return "Gold Badge";
                case BadgeType.Platinum:
                    return "Platinum Badge";
                case BadgeType.Diamond:
                    return "Diamond Badge";
                case BadgeType.Audio:
                    return "Attention";
                case BadgeType.Shuffle:
                    return "Shuffle";
                default:
                    return "";
            }
        }
    }

    public string NextBadgeDescription {
        get {
            switch(BadgeType) {
                case BadgeType.FirstOpened:
                    // The leading and trailing line breaks pad this text vertically inside the
                    // popup.
                    return "\r\nClick the headphones in the top right corner to listen to the reviews in audio.\r\n \r\n";
                case BadgeType.FirstFinished:
                    return $"You're on your way to getting your Bronze badge (10 reviews).";
                case BadgeType.Five:
                    return $"Finish 5 more reviews to get your Bronze badge.";
                case BadgeType.Bronze:
                    return $"Keep up the great work and chase that silver!";
                case BadgeType.Silver:
                    return $"You're on the way to striking Gold!";
                case BadgeType.Gold:
                    return $"Platinum status awaits you next!";
                case BadgeType.Platinum:
                    return $"Make it to the next stage and you’ll join an exclusive group - only 1% of members have Diamond status!";
                case BadgeType.Diamond:
                    return $"If all physios kept up to date as much as you, our profession would be in an incredible place. Well done!";
                case BadgeType.Audio:
                    return $"Listen to the end of a review and we’ll automatically mark it as finished for you. This counts towards the number of reviews you've completed.";
                case BadgeType.Shuffle:
                    return $"Hit the shuffle button to reveal more reviews on the topics you're interested in. 12 reviews are shown here at a time.";
                default:
                    return "";
            }
        }
    }
}
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PopupBadgeEarned : PopupPage
  {
    #region fields

    /// <summary>
    /// A single static slot holds the popup shown last; a second Show replaces the reference to the
    /// earlier one.
    /// </summary>
    protected static PopupBadgeEarned _activePopup;
    
    #endregion

    /// <summary>
    /// This is null when no popup is active or when its BindingContext is not this view model type.
    /// </summary>
    protected static PopupBadgeEarnedViewModel ViewModel => _activePopup?.BindingContext as PopupBadgeEarnedViewModel;

    #region ctor

    public PopupBadgeEarned()
    {
      InitializeComponent();
    }
    
    #endregion

    //----------------------------------------

    #region methods

    [HandleExceptionsAlert(true)]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Show(BadgeType badgeType)
    {
      // BadgeType is set before the page gets its BindingContext, so the bindings first read fully
      // derived values.
      var viewModel = new PopupBadgeEarnedViewModel { BadgeType = badgeType };
      _activePopup = new PopupBadgeEarned()
      {
        BindingContext = viewModel
      };
      // The push is not awaited, so Show returns before the popup has appeared.
      PopupNavigation.Instance.PushAsync(_activePopup);
    }
    #endregion

    //----------------------------------------

    #region methods - handlers

    /// <summary>
    /// Handler Ok button clicked event
    /// </summary>
    protected virtual async Task OkButtonHandler()
    {
      try
      {
        // The badge is read before _activePopup is cleared, because afterwards ViewModel would
        // return null.
        var badge = (_activePopup?.BindingContext as PopupBadgeEarnedViewModel)?.BadgeType;
        _activePopup = null;
        // If the stack is already empty, the method returns without popping or navigating.
        if (PopupNavigation.Instance.PopupStack.Count == 0)
          return;

        //Closes all opened popups
        await PopupNavigation.Instance.PopAllAsync();
        // badge is nullable; when no popup was active it is null, both tests fail, and navigation
        // goes ahead.
        if(badge == BadgeType.Shuffle || badge == BadgeType.FirstOpened)
          return;
        //Opens badges popup
        await AppShell.GotoBadges();
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// async void so it can serve as an event handler; the work is in the virtual OkButtonHandler,
    /// which subclasses can override.
    /// </summary>
    protected virtual async void OkButton_Tapped(object sender, EventArgs e)
    {
      await OkButtonHandler();
    }

    private async void CloseButton_Clicked(object sender, EventArgs e)
    {
      try
      {
        // The static reference is cleared first, so a later Show starts fresh even if popping
        // fails.
        _activePopup = null;
        if (PopupNavigation.Instance.PopupStack.Count == 0)
          return;

        //Closes all opened popups
        await PopupNavigation.Instance.PopAllAsync();
      }
      catch (Exception)
      {
      }
    }

    private async void ShareButton_Clicked(object sender, EventArgs e)
    {
      try
      {
        // The badge goes out as its enum name, for example "Gold". If _activePopup was already
        // cleared, ViewModel is null, and the resulting exception is caught and logged below.
        await SharedRoutines.ShareBadge(ViewModel.BadgeType.ToString());
      }
      catch (Exception ex)
      {
        Services.Logger.Error("Unable to open share badge", ex);
        return;
      }
    }

    #endregion
  }
}
