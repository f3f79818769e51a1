/*
 * A view model holding the author's avatar, name, title and biography as bindable strings, with
 * hard-coded defaults set in the constructor. Init overwrites only the arguments that are not
 * null. GetBioFromUrl reads markdown text through CacheEngine and splits it into a title line and
 * a body. It queues those values, or a fallback message on failure, onto the main thread, and then
 * queues clearing IsBusy.
 */
using System;
using TalsaTia.Models;
using TalsaTia.Services;
using TalsaTia.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    public class AuthorBioViewModel : ViewModelBase
    {
        string authorAvatar;
        public string AuthorAvatar
        {
            get => authorAvatar;
            set
            {
                // An ordinal match, including both values being null, returns without raising
                // OnPropertyChanged, so bindings are not refreshed for no-op assignments.
                if (string.Equals(authorAvatar, value, StringComparison.Ordinal))
                {
                    return;
                }

                authorAvatar = value;
                OnPropertyChanged();
            }
        }


        string authroName;
        public string AuthroName
        {
            get => authroName;
            set
            {
                if (string.Equals(authroName, value, StringComparison.Ordinal))
                {
                    return;
                }

                authroName = value;
                OnPropertyChanged();
            }
        }

        string authorTitle;
        public string AuthorTitle
        {
            get => authorTitle;
            set
            {
                if (string.Equals(authorTitle, value, StringComparison.Ordinal))
                {
                    return;
                }

                authorTitle = value;
                OnPropertyChanged();
            }
        }


        string authorBiography;
        public string AuthorBiography
        {
            get => authorBiography;
            set
            {
                if (string.Equals(authorBiography, value, StringComparison.Ordinal))
                {
                    return;
                }

                authorBiography = value;
                OnPropertyChanged();
            }
        }

        public AuthorBioViewModel()
        {
            AuthorAvatar = "author";
            AuthroName = "Sam Porter";
            AuthorTitle = "Biomechanist and Movement Scientist,  PhD student.";
            AuthorBiography =
                "Sam Porter is a physiotherapist and PhD candidate at the University of Alberta in Edmonton, Canada. As a clinician, she primarily treats individuals with anterior cruciate ligament (ACL) injuries. Having sustained a previous ACL injury herself, she has developed an interest in understanding health-related quality of life (HRQOL) following a sport-related knee injury in youth. Sam's research seeks to identify what factors impact youth HRQOL during rehabilitation and develop strategies to improve long-term HRQOL.";
        }

        /// <summary>
        /// A null argument keeps the current value, but an empty string still replaces it; for
        /// example, Init(null, "A", null, null) changes only AuthroName.
        /// </summary>
        public void Init(string avatarUrl, string name, string title, string bio)
        {
            if (avatarUrl != null)
            {
                AuthorAvatar = avatarUrl;
            }
            if (name != null)
            {
                AuthroName = name;
            }
            if (title != null)
            {
                AuthorTitle = title;
            }
            if (bio != null)
            {
                AuthorBiography = bio;
            }
        }

        internal void GetBioFromUrl(string bioUrl)
        {
            // The title stays empty when the text has no usable first line break.
            string title = "";


            try
            {
                var bio = CacheEngine.Instance.GetMdText(bioUrl);

                // Empty text, whitespace-only text or this literal server reply is thrown into the
                // catch block, so it gets the same fallback as a failed read.
                if (string.IsNullOrWhiteSpace(bio) || bio == "Text not found on server")
                {
                    throw new Exception();
                }

                var firstLinebreak = bio.IndexOf('\n');

                // Only a break after index 0 splits the text: "X\nBody" gives title "X" and bio
                // "Body". With no break (-1) or a leading break (0), the whole text becomes the
                // bio untrimmed.
                if (firstLinebreak > 0)
                {
                    title = bio.Substring(0, firstLinebreak).Trim();
                    bio = bio.Substring(firstLinebreak + 1).Trim();
                }
           
                
                // Property changes are queued to the main thread rather than set directly on the
                // calling thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    AuthorTitle = title;
                    AuthorBiography = bio;
                });
            }
            catch (Exception e)
            {
                Logger.Error(e);

                Device.BeginInvokeOnMainThread(() =>
                {
                    AuthorTitle = "";
                    AuthorBiography = "Author's biography under construction";
                });
            }
            finally
            {
                // Runs after both success and failure, and is queued after the title and bio
                // update, so IsBusy clears once the text is in place.
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                });
            }
        }
    }
}
