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
		public static readonly BindableProperty ImageWidthProperty = BindableProperty.Create(nameof(ImageWidth), typeof(int), typeof(ImageEntry), 40);
		public static readonly BindableProperty ImageHeightProperty = BindableProperty.Create(nameof(ImageHeight), typeof(int), typeof(ImageEntry), 40);

		/// <summary>Size of the image in pixels (doubled on phones by the renderer).</summary>
		public int ImageWidth
		{
			get => (int)GetValue(ImageWidthProperty);
			set => SetValue(ImageWidthProperty, value);
		}

		public int ImageHeight
		{
			get => (int)GetValue(ImageHeightProperty);
			set => SetValue(ImageHeightProperty, value);
		}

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
