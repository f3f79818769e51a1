// Stand-in for Xamarin.FFImageLoading.Forms: CachedImage is a plain Forms Image, and ImageService only writes the
// downloads it is asked for to the console log. Of FFImageLoading.Svg.Forms only the namespace stands.
using System;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
	public class CachedImage : Image
	{
		public static readonly BindableProperty LoadingPlaceholderProperty =
			BindableProperty.Create(nameof(LoadingPlaceholder), typeof(ImageSource), typeof(CachedImage));

		/// <summary>Shown while Source loads; kept only, as the image here loads at once.</summary>
		public ImageSource LoadingPlaceholder
		{
			get => (ImageSource)GetValue(LoadingPlaceholderProperty);
			set => SetValue(LoadingPlaceholderProperty, value);
		}
	}
}

namespace FFImageLoading.Forms.Platform
{
	/// <summary>The Android head's renderer set-up; there is no native renderer here.</summary>
	public static class CachedImageRenderer
	{
		public static void Init(bool? enableFastRenderer) { }
	}
}

namespace FFImageLoading.Svg.Forms
{
	/// <summary>Keeps the namespace, which LibraryIssuesView names in a using, in the assembly; nothing calls it.</summary>
	internal static class SvgNamespace
	{
	}
}

namespace FFImageLoading
{
	public class ImageService
	{
		public static ImageService Instance { get; } = new ImageService();

		public TaskParameter LoadUrl(string url) => new TaskParameter(url);
	}

	public class TaskParameter
	{
		public string Path { get; }

		public TaskParameter(string path) { Path = path; }

		public void DownloadOnly() => Console.WriteLine("[FFImageLoading] DownloadOnly: " + Path);
	}
}
