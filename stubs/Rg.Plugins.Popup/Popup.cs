// Stand-in for Rg.Plugins.Popup: PopupPage is a Forms ContentPage; PopupNavigation.Instance keeps the stack of
// shown popups over the current page (the host shows them on top) and gives each popup its Appearing and
// Disappearing calls. Animations only carry their settings; nothing is animated.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Enums
{
	public enum MoveAnimationOptions { Center, Left, Right, Top, Bottom }
}

namespace Rg.Plugins.Popup.Animations
{
	using Rg.Plugins.Popup.Enums;

	/// <summary>Settings of a popup's show and hide animation.</summary>
	public abstract class BaseAnimation
	{
		public uint DurationIn { get; set; } = 200;
		public uint DurationOut { get; set; } = 200;
		public Easing EasingIn { get; set; } = Easing.Linear;
		public Easing EasingOut { get; set; } = Easing.Linear;
		public bool HasBackgroundAnimation { get; set; } = true;
	}

	public class MoveAnimation : BaseAnimation
	{
		public MoveAnimationOptions PositionIn { get; set; }
		public MoveAnimationOptions PositionOut { get; set; }
	}

	public class ScaleAnimation : MoveAnimation
	{
		public double ScaleIn { get; set; } = 0.8;
		public double ScaleOut { get; set; } = 0.8;
	}
}

namespace Rg.Plugins.Popup.Pages
{
	/// <summary>A page shown over the current page.</summary>
	public class PopupPage : ContentPage
	{
		public static readonly BindableProperty AnimationProperty = BindableProperty.Create(nameof(Animation), typeof(BaseAnimation), typeof(PopupPage));
		public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty = BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);
		public static readonly BindableProperty BackgroundInputTransparentProperty = BindableProperty.Create(nameof(BackgroundInputTransparent), typeof(bool), typeof(PopupPage), false);

		public BaseAnimation Animation
		{
			get => (BaseAnimation)GetValue(AnimationProperty);
			set => SetValue(AnimationProperty, value);
		}

		public bool CloseWhenBackgroundIsClicked
		{
			get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
			set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
		}

		public bool BackgroundInputTransparent
		{
			get => (bool)GetValue(BackgroundInputTransparentProperty);
			set => SetValue(BackgroundInputTransparentProperty, value);
		}

		/// <summary>The back key closes the popup unless a popup overrides this to return true.</summary>
		protected override bool OnBackButtonPressed() => false;
	}
}

namespace Rg.Plugins.Popup.Services
{
	/// <summary>The stack of shown popups, last shown on top.</summary>
	public class PopupNavigation
	{
		readonly List<PopupPage> _stack = new List<PopupPage>();

		public static PopupNavigation Instance { get; } = new PopupNavigation();

		public IReadOnlyList<PopupPage> PopupStack { get { lock (_stack) return _stack.ToArray(); } }

		public Task PushAsync(PopupPage page, bool animate = true)
		{
			lock (_stack)
			{
				if (_stack.Contains(page))
					throw new InvalidOperationException("The page has been pushed already");
				_stack.Add(page);
			}
			if (page.Parent == null)
				page.Parent = Application.Current;
			page.SendAppearing();
			return Task.CompletedTask;
		}

		public Task PopAsync(bool animate = true)
		{
			PopupPage page;
			lock (_stack)
			{
				if (_stack.Count == 0)
					throw new IndexOutOfRangeException("No Page in PopupStack");
				page = _stack[_stack.Count - 1];
			}
			return RemovePageAsync(page, animate);
		}

		public async Task PopAllAsync(bool animate = true)
		{
			var pages = PopupStack;
			if (pages.Count == 0)
				throw new IndexOutOfRangeException("No Page in PopupStack");
			for (int i = pages.Count - 1; i >= 0; i--)
				await RemovePageAsync(pages[i], animate);
		}

		public Task RemovePageAsync(PopupPage page, bool animate = true)
		{
			lock (_stack)
			{
				if (!_stack.Remove(page))
					throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
			}
			page.SendDisappearing();
			if (page.Parent == Application.Current)
				page.Parent = null;
			return Task.CompletedTask;
		}
	}
}

namespace Rg.Plugins.Popup.Extensions
{
	/// <summary>The project imports this namespace; none of its extension methods is called.</summary>
	public static class NavigationExtensions
	{
	}
}
