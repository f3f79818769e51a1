/*
 * Lets the user take or pick a photo for their avatar, shrinks large images, encodes them as a
 * JPEG data URI and saves the result through StorageUsers while updating the profile page.
 * TakePhoto and PickPhoto follow the same path: initialize the media plugin, check or request the
 * matching permission, get a file, pass its path through EnsureServerFileSize, base64-encode it,
 * show the preview on the main thread, then save. If saving fails, the profile avatar is reset to
 * null. Failures are logged rather than thrown to callers.
 */
using TalsaTia.Views;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Runtime.CompilerServices;

namespace TalsaTia.Services
{
    public class AvatarUploader
    {
        /// <summary>
        /// The one shared instance; the private constructor keeps other code from creating more.
        /// </summary>
        public static AvatarUploader Instance { get; } = new AvatarUploader();

        private AvatarUploader()
        {
        }

        /// <summary>
        /// Put before the base64 text so the result is a complete data URI; both GetBase64FromFile
        /// and GetImageAsBase64 use it.
        /// </summary>
        const string _prefix = "data:image/jpeg;base64,";

        public async Task TakePhoto()
        {
            try
            {
                // The plugin is initialized before its availability flag and capture call are
                // used.
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable)
                {
                    App.Alert("No camera available.", "Error", "OK");
                    return;
                }

                // false selects the Camera permission rather than Photos.
                var check = await CheckPermissions(false);
                if (!check)
                    return;

                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    Directory = "Sample",
                    Name = "test.jpg",
                    PhotoSize = PhotoSize.Medium,
                    AllowCropping = true,
                    SaveMetaData = false,
                    DefaultCamera = CameraDevice.Front,
                    ModalPresentationStyle = MediaPickerModalPresentationStyle.OverFullScreen,
                });

                // A null file means no photo was taken, so nothing is shown or saved.
                if (file == null)
                    return;

                var pathToPhoto = file.Path;
                // The path is passed by ref because it may be replaced with a cache-directory path
                // that points to a resized copy.
                EnsureServerFileSize(ref pathToPhoto);
                var data = GetBase64FromFile(pathToPhoto);
                // The preview is shown before the save finishes, and the check below clears it if
                // the save reports failure.
                await Device.InvokeOnMainThreadAsync(() => ProfilePage.UpdateProfileAvatar(pathToPhoto));
                var isSuccess = await Models.StorageUsers.SaveUserAvatar(data);
                if (!isSuccess)
                    await Device.InvokeOnMainThreadAsync(() => ProfilePage.UpdateProfileAvatar(null));
                else
                    Logger.Log("TakePhoto: COMPLETED", null, Logger.LogLevel.INFO);
            }
            catch (Exception ex)
            {
                Logger.Error($"TakePhoto THREW: {ex.Message}", ex);
            }
        }

        public async Task PickPhoto()
        {
            try
            {
                await CrossMedia.Current.Initialize();

                // true selects the Photos permission for gallery access.
                var check = await CheckPermissions(true);
                if (!check)
                    return;

                var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                {
                    PhotoSize = PhotoSize.Medium
                });

                if (file == null)
                    return;

                var pathToPhoto = file.Path;
                EnsureServerFileSize(ref pathToPhoto);
                var data = GetBase64FromFile(pathToPhoto);
                await Device.InvokeOnMainThreadAsync(() => ProfilePage.UpdateProfileAvatar(pathToPhoto));
                var isSuccess = await Models.StorageUsers.SaveUserAvatar(data);
                if (!isSuccess)
                    await Device.InvokeOnMainThreadAsync(() => ProfilePage.UpdateProfileAvatar(null));
                else
                    Logger.Log("PickPhoto: COMPLETED", null, Logger.LogLevel.INFO);
            }
            catch (Exception ex)
            {
                Logger.Error($"TakePhoto THREW: {ex.Message}", ex);
            }
        }

        private async Task<bool> CheckPermissions(bool isPhotos)
        {
            try
            {
                // The current status is checked first, so an already granted permission returns
                // true without prompting.
                var cameraStatus = isPhotos ? await Permissions.CheckStatusAsync<Permissions.Photos>() : await Permissions.CheckStatusAsync<Permissions.Camera>();

                if (cameraStatus == PermissionStatus.Granted)
                    return true;

                cameraStatus = isPhotos ? await Permissions.RequestAsync<Permissions.Photos>() : await Permissions.RequestAsync<Permissions.Camera>();
                // On iOS only, a denied request offers to open system settings. The method still
                // returns false here, because the status is not read again afterwards.
                if (cameraStatus == PermissionStatus.Denied && Device.RuntimePlatform == Device.iOS)
                {
                    var str = isPhotos ? "gallery" : "camera";
                    if (await App.AskAsync($"You've denied permissions to {str} for TalsaTia. Please go to system settings and allow access to {str} on your device. Do you want to open system settings?"))
                        PlatformDelegates.OpenSettings();
                }
                return cameraStatus == PermissionStatus.Granted;

            }
            catch (Exception e)
            {
                Logger.Error("Check Photos Permissions error", e);
                // Any permission error counts as not granted, so both callers simply return.
                return false;
            }
        }

        private void EnsureServerFileSize(ref string pathToPhoto)
        {
            try
            {
                var bytes = File.ReadAllBytes(pathToPhoto);
                // 2097152 bytes is 2 × 1024 × 1024 (2 MiB); smaller files keep their original
                // path.
                if (bytes.Length < 2097152)
                    return;

                bytes = DependencyService.Get<IImageResizer>()?.ResizeImage(bytes, 0.25f);
                // The resized copy keeps the original file name but goes to the cache directory,
                // so a path ending in Sample/test.jpg becomes the cache directory plus test.jpg.
                pathToPhoto = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(pathToPhoto));
                File.WriteAllBytes(pathToPhoto, bytes);
            }
            catch(Exception e)
            {
                // Errors are logged, and the caller continues with whatever path is set at that
                // point.
                Logger.Error("Size of image is out of limit", e);
            }
        }

        public string GetBase64FromFile(string filePath, string defaultValue = null)
        {
            try
            {
                var bytes = File.ReadAllBytes(filePath);
                // Example: the bytes FF D8 become "data:image/jpeg;base64,/9g=".
                return _prefix + Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                Logger.Error("GetBase64FromFile", ex);
                // Without an explicit defaultValue this returns null, and the callers here pass
                // that value on to SaveUserAvatar.
                return defaultValue;
            }
        }

        private byte[] ImageDataFromResource(string resourcePath)
        {
            // Embedded resource names use the assembly's namespace and folder path joined with
            // dots, as the name in UploadAvatar shows.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                // A missing resource returns null instead of throwing.
                if (stream == null)
                    return null;

                byte[] ImageData = new byte[stream.Length];
                stream.Read(ImageData, 0, ImageData.Length);
                return ImageData;
            }
        }

        private string GetImageAsBase64(string resourcePath)
        {
            string base64 = Convert.ToBase64String(ImageDataFromResource(resourcePath));
            // Adds the same data URI header that file-based images get.
            if (!base64.StartsWith(_prefix))
                base64 = _prefix + base64;

            return base64;
        }

        private void UploadAvatar()
        {
            GetImageAsBase64("TalsaTia.Services.Profile.test_images.test1.png");
        }
    }
}
