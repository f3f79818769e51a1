/*
 * A Slider with a bindable line color. SwitchToDarkTheme sets it to one of two static colors and
 * then asks for a new measure. A CornerRadiusTopLeft bool property is registered but has no CLR
 * wrapper here.
 */
using Xamarin.Forms;

namespace TalsaTia.Controls {
	public class CustomSlider : Slider {

		public static readonly BindableProperty CornerRadiusTopLeftProperty = BindableProperty.Create("CornerRadiusTopLeft", typeof(bool), typeof(CustomSlider), true, BindingMode.OneWay);
		/// <summary>
		/// The default hex matches DefaultLineColor, so a new slider shows the light color.
		/// </summary>
		public static readonly BindableProperty LineColorProperty = BindableProperty.Create(nameof(LineColor), typeof(Color), typeof(CustomSlider), Color.FromHex("#DFE4EA"), BindingMode.TwoWay);
		/// <summary>
		/// These statics are mutable, so reassigning them changes what later SwitchToDarkTheme
		/// calls apply on every slider.
		/// </summary>
		public static Color DefaultLineColor = Color.FromHex("#DFE4EA");
		public static Color DarkThemeLineColor = Color.FromHex("#6B7587");
		public Color LineColor {
			set {
				if (LineColor == value)
					return;

				SetValue(LineColorProperty, value);
				OnPropertyChanged(nameof(LineColor));
			}

            get => (Color)GetValue(LineColorProperty);
		}
        
		/// <summary>
		/// True selects DarkThemeLineColor and false selects DefaultLineColor; for example,
		/// SwitchToDarkTheme(false) restores #DFE4EA.
		/// </summary>
		public void SwitchToDarkTheme(bool doSwitch = true) {
            if (doSwitch)
			{
                LineColor = DarkThemeLineColor;
            }
            else
			{
                LineColor = DefaultLineColor;
			}

            // Runs after the color assignment so the layout is measured again with the new line
            // color.
            InvalidateMeasure();
        }

        public CustomSlider() {

        }
	}
}
