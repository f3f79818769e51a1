/*
 * A Frame subclass that adds a bindable dash-dots flag and hides Frame's corner radius behind its
 * own CornerRadius property. The constructor sets the inherited radius to zero.
 */
using Xamarin.Forms;

namespace TalsaTia.Controls {
	public class CustomFrame : Frame
	{
		public bool IsDashDots
		{
			set
			{
				// Assigning an equal value returns early, so no change notification is raised for
				// it.
				if (IsDashDots == value)
					return;

				SetValue(IsDashDotsProperty, value);
				OnPropertyChanged(nameof(IsDashDots));
			}
			get => (bool)GetValue(IsDashDotsProperty);
		}

		public new CornerRadius CornerRadius
		{
			set
			{
				if (CornerRadius == value)
					return;

				SetValue(CornerRadiusProperty, value);
				OnPropertyChanged(nameof(CornerRadius));
			}

			get => (CornerRadius)GetValue(CornerRadiusProperty);
		}

		public static readonly BindableProperty IsDashDotsProperty = BindableProperty.Create(nameof(IsDashDots), typeof(bool), typeof(CustomFrame), false, BindingMode.TwoWay);
		/// <summary>
		/// Hides Frame's property, so bindings to CustomFrame.CornerRadiusProperty never touch the
		/// base radius.
		/// </summary>
		public static new readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(CornerRadius), typeof(CustomFrame), null, BindingMode.TwoWay);

		public CustomFrame()
		{
			// Zeroes the inherited radius; the new CornerRadius setter writes only the hiding
			// property, not this one.
			base.CornerRadius = 0;
		}
	}
}
