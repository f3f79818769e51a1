// Stand-in for Xam.Plugin.Media: there is no camera or gallery here. Taking or picking a photo gives
// the file that the host has put in CrossMedia.FilePath, or null (as when the user cancels) when there is none.
using System;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
	public enum PhotoSize { Small, Medium, Large, Full, Custom, MaxWidthHeight }

	public enum CameraDevice { Rear, Front }

	public enum MediaPickerModalPresentationStyle { FullScreen, OverFullScreen }

	public class StoreMediaOptions
	{
		public string Directory { get; set; }
		public string Name { get; set; }
		public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
		public bool SaveMetaData { get; set; } = true;
		public MediaPickerModalPresentationStyle ModalPresentationStyle { get; set; }
	}

	public class StoreCameraMediaOptions : StoreMediaOptions
	{
		public bool? AllowCropping { get; set; }
		public CameraDevice DefaultCamera { get; set; }
	}

	public class PickMediaOptions
	{
		public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
	}

	public class MediaFile
	{
		public MediaFile(string path) { Path = path; }

		public string Path { get; }

		public System.IO.Stream GetStream() => System.IO.File.OpenRead(Path);
	}

	public interface IMedia
	{
		Task<bool> Initialize();
		bool IsCameraAvailable { get; }
		Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
		Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
	}
}

namespace Plugin.Media
{
	public class MediaImplementation : IMedia
	{
		public Task<bool> Initialize() => Task.FromResult(true);

		public bool IsCameraAvailable => true;

		public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Pick("TakePhoto");

		public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Pick("PickPhoto");

		static Task<MediaFile> Pick(string action)
		{
			var path = CrossMedia.FilePath;
			Console.WriteLine($"[Media] {action}: {path ?? "none"}");
			return Task.FromResult(path == null ? null : new MediaFile(path));
		}
	}

	public static class CrossMedia
	{
		/// <summary>Set by the host: the file that the next photo taken or picked gives; null gives none.</summary>
		public static string FilePath { get; set; }

		public static IMedia Current { get; } = new MediaImplementation();
	}
}
