using Xamarin.Forms;

namespace TalsaTia.Controls {
	/// <summary>
	/// An Entry with an image (a drawable name) on one side and a coloured underline; the Android
	/// ImageEntryRenderer draws both.
	/// </summary>
	public class ImageEntry : Entry
	{
		public static readonly BindableProperty ImageProperty = BindableProperty.Create(nameof(Image), typeof(string), typeof(ImageEntry), string.Empty);
		public static readonly BindableProperty ImageAlignmentProperty = BindableProperty.Create(nameof(ImageAlignment), typeof(ImageAlignment), typeof(ImageEntry), ImageAlignment.Left);
		public static readonly BindableProperty LineColorProperty = BindableProperty.Create(nameof(LineColor), typeof(Color), typeof(ImageEntry), Color.White);

		public string Image
		{
			get => (string)GetValue(ImageProperty);
			set => SetValue(ImageProperty, value);
		}

		public ImageAlignment ImageAlignment
		{
			get => (ImageAlignment)GetValue(ImageAlignmentProperty);
			set => SetValue(ImageAlignmentProperty, value);
		}

		public Color LineColor
		{
			get => (Color)GetValue(LineColorProperty);
			set => SetValue(LineColorProperty, value);
		}
	}
}
