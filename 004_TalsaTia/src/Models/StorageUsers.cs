/*
 * Keeps the current user's profile in the static Me property and persists it to the local
 * database, copying edits to the API server. Login goes through SaveLoginAndCheckSubscription: it
 * finds or inserts the local row by email, merges the server's fields, marks that row as the only
 * logged-in one, and then triggers a subscription check. EnsureProfileAndSubscriptionUpdated
 * fetches the profile from the API, feeds it into that path, and then checks the critical build
 * version. Most other methods read or write Me without a null check, so Register, a login or
 * IsLoggedIn must set it first.
 */
namespace TalsaTia.Models
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading.Tasks;
	using TalsaTia.APIClient;
	using TalsaTia.Services;
	using TalsaTia.Views;
	using SolvaVan.DAL;
	using static SolvaVan.DAL.MainRepository;
	using Xamarin.Essentials;
	using Xamarin.Forms;

	/// <summary>
	/// Abstract and made only of static members, so it serves as one shared store and is not
	/// instantiated directly.
	/// </summary>
	public abstract class StorageUsers
	{
		/// <summary>
		/// These are compared with lowercased user_type and membership_plan values, so they must
		/// stay lowercase for the checks below to match.
		/// </summary>
		public const string UserTypeFree = "free";
		public const string UserTypeRegular = "regular";
		public const string UserTypeClinic = "clinic";

		public const string MembershipFree = "free";
		public const string MembershipMonthly = "monthly";
		public const string MembershipYearly = "yearly";
		public const string MembershipExpired = "expired";

		/// <summary>
		/// Stays null until Register, SaveLoginAndCheckSubscription or IsLoggedIn assigns it.
		/// Methods that dereference it without a null check fall into their own catch blocks when
		/// it is null.
		/// </summary>
		public static LocalUserProfile Me { get; set; }
		public static bool IsFreeUser { get; set; }

		/// <summary>
		/// Changed only through UpdateUserType.
		/// </summary>
		public static UserType UserTypeAC { get; private set; }

		/// <summary>
		/// The null-conditional chain makes these false when there is no user or the field is null.
		/// </summary>
		public static bool IsClinicUser => Me?.user_type?.ToLower() == UserTypeClinic;
		public static bool IsRegularUser => Me?.user_type?.ToLower() == UserTypeRegular;
		public static bool IsMonthlyMembership => Me?.membership_plan?.ToLower() == MembershipMonthly;
		public static bool IsYearlyMembership => Me?.membership_plan?.ToLower() == MembershipYearly;

		/// <summary>
		/// True only while referral_expiry is set and not earlier than the device's local time.
		/// </summary>
		public static bool IsReferralProgramActive => Me?.referral_expiry != null &&
			Me?.referral_expiry >= DateTime.Now;

		public static bool IsLibraryLoaded { get; set; }

		public static bool IsPodcastsLoaded { get; set; }
		public static bool IsProfileLoaded { get; set; }
		public static bool IsHighlightsLoaded { get; set; }

		public static string CurrentEmail { get; private set; }

		public static string CurrentPassword { get; private set; }
		/// <summary>
		/// Set from outside and not derived from IsReferralProgramActive; this class does not link
		/// the two values.
		/// </summary>
		public static bool IsReferralProgamActive { get; internal set; }

		static StorageUsers()
		{
		}

		public static bool Register(string email, string password)
		{
			try
			{
				email = email.Trim().ToLower();
				var user = LocalUserProfiles.FirstOrDefault(u => u.email == email);
				if (user != null)
				{
					// Caught below, so a duplicate shows an error dialog and returns false instead
					// of propagating.
					throw new InvalidOperationException($"User with email '{email}' already registered");
				}

				// A new local account starts as free with empty names and categories. Me is
				// assigned only after the insert succeeds.
				user = new LocalUserProfile
				{
					email = email,
					password = password,
					first_name = "",
					last_name = "",
					categories = "",
					membership_plan = "free",
					user_type = "free",
				};

				_DB.Insert(user);
				Me = user;
				return true;
			}
			catch (Exception ex)
			{
				App.Error(ex.Message, "Register/DB error", "OK");
				return false;
			}
		}

		[TraceCall]
		public static bool SaveLoginAndCheckSubscription(LocalUserProfile user, bool checkSubsription = true)
		{
			try
			{
				// Me is replaced here even when no row matches; the null branch then makes the
				// incoming object the stored profile.
				Me = LocalUserProfiles.FirstOrDefault(u => u.email == user.email);
				if (Me == null)
				{
					Me = user;
					_DB.Insert(Me); // Save if first time login
				}
				else
				{
					// The filter rejects fields that LocalUserProfile.IsLocalField reports as
					// local, so device-only state in the existing row is kept on re-login.
					Me.Map(user, ((v, name) => !LocalUserProfile.IsLocalField(name)));
					// Categories are overwritten only when the server sends a non-empty value;
					// otherwise the local choice is kept.
					if (!string.IsNullOrEmpty(user.categories))
					{
						Me.categories = user.categories;
					}
				}

				if (!string.IsNullOrEmpty(user.image_url))
				{
					Me.image_path = CacheEngine.Instance.GetImage(user.image_url);
					// The previous profile_picture is passed in alongside the cached file path.
					Me.profile_picture = AvatarUploader.Instance.GetBase64FromFile(Me.image_path, Me.profile_picture);
				}

				Me.last_login = DateTime.Now;

				// SetLoggedIn clears the flag on every other row first, so IsLoggedIn's
				// FirstOrDefault later finds this profile.
				SetLoggedIn(Me);
				IsProfileLoaded = true;
				// This save also stores last_login and the image fields set above.
				_DB.Update(Me);

				AC.SetUserId(Me.email, Me.account_id);
				CurrentEmail = Me.email;
				CurrentPassword = Me.password;

				DumpProfileToLog(Me); //Debug_Logging
				return true;
			}
			catch (Exception ex)
			{
				// Posted to the main thread so the dialog is raised on the UI thread whatever
				// thread the caller is on.
				Device.BeginInvokeOnMainThread(() =>
				{
					App.Error("Unable to save user login or check subscription", "Oops!", "OK");
				});

				Logger.Error(ex);
				return false;
			}
			finally
			{
				// Runs on both success and failure, so the subscription check happens even when
				// saving threw, unless the caller passed false.
				if (checkSubsription)
				{
					StorageSubscriptions.EnsureSubscriptionChecked();
				}
			}
		}

		[TraceCall]
		public static void EnsureProfileAndSubscriptionUpdated()
		{
			try
			{
				// Returning here still runs the finally block, so a subscription check happens on
				// every call.
				if (IsProfileLoaded)
				{
					return;
				}

				LoginResponseObject response = Api.Instance.GetProfile();
				UserProfile userProfile = response?.data?.user;
				if (response == null || userProfile == null)
				{
					return;
				}

				var user = userProfile.ToRegisteredUser();

				StoragePodcasts.SetLatestPodcastFromProfile(userProfile);

				// On success this call already sets IsProfileLoaded to true and checks
				// subscriptions, so the flag stays true even if the version check below returns
				// false. On the full path EnsureSubscriptionChecked runs twice, once inside the
				// call and once in the finally block.
				bool okSaveLogin = SaveLoginAndCheckSubscription(user, checkSubsription: true);
				if (!okSaveLogin)
				{
					return;
				}

				var okVersion = EnsureCriticalVersionUpdated(user);
				if (!okVersion)
				{
					return;
				}

				IsProfileLoaded = true;
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to update profile", ex);
			}
			finally
			{
				StorageSubscriptions.EnsureSubscriptionChecked();
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[HandleExceptions]
		internal static void UpdateUserType(bool? isPaid = null, bool? isTrial = null)
		{
			// Trial takes precedence: isTrial=true with isPaid=true gives Trial; isPaid=false
			// gives Free; with both null the type follows IsFreeUser.
			if (isTrial == true)
			{
				UserTypeAC = UserType.Trial;
			}
			else if (isPaid.HasValue)
			{
				UserTypeAC = isPaid == true ? UserType.Paid : UserType.Free;
			}
			else
			{
				UserTypeAC = IsFreeUser ? UserType.Free : UserType.Paid;
			}
		}

		[TraceCall]
		public static bool EnsureCriticalVersionUpdated(LocalUserProfile profile)
		{
			bool isIos = Device.RuntimePlatform == "iOS";
			string critical_version = isIos ? profile.critical_version_ios : profile.critical_version_android;
			if (string.IsNullOrWhiteSpace(critical_version))
			{
				return true;
			}

			// Both values must parse as integers. A non-numeric value such as a dotted version
			// string skips the check and returns true. For example, critical "120" with installed
			// "118" shows the popup and returns false, while "120" with "120" returns true.
			if (int.TryParse(critical_version, out var ivalueCritical) &&
				int.TryParse(AppInfo.BuildString, out var ivalueInstalled))
			{
				// A zero on either side turns the check off.
				if (ivalueInstalled == 0 || ivalueCritical == 0)
				{
					return true;
				}

				if (ivalueInstalled >= ivalueCritical)
				{
					return true;
				}

				Logger.Error("User has lower build version than critical: " + ivalueInstalled, null);

				// The popup is queued for the main thread, so the method returns false before the
				// popup appears.
				Device.BeginInvokeOnMainThread(async () =>
				{
					await ForceUpdatePopup.Show();
				});

				return false;
			}
			else
			{
				return true;
			}
		}

		public static List<string> GetUserCategories()
		{
			try
			{
				// Categories are stored comma-separated with hyphens in place of spaces:
				// "heart-health,,sleep" gives ["heart health", "sleep"]. Null categories give null
				// here, which is replaced by an empty list below.
				var ret = Me.categories?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(c => c.Replace('-', ' ')).ToList();

				if (ret == null)
				{
					ret = new List<string>();
				}

				return ret;
			}
			catch (Exception ex)
			{
				App.Error("Categories error: " + ex.Message, "Oops!", "OK");
				return new List<string>();
			}
		}

		public static void SaveUserCategories(List<string> categories)
		{
			try
			{
				// Joined as given; the hyphen-to-space conversion in GetUserCategories is not
				// reversed here.
				Me.categories = string.Join(",", categories);
				_DB.Update(Me);

				// Upload new categories on API server
				UserProfile apiProfile = Me.AsUserProfile();
				// Fire-and-forget: the result is discarded, and exceptions inside the task are not
				// caught by the catch below. The local database is already updated either way.
				Task.Run(() =>
				{
					bool result = Api.Instance.UpdateProfile(apiProfile);
				});
			}
			catch (Exception ex)
			{
				App.Error("Save user categories error: " + ex.Message, "Oops!", "OK");
			}
		}

		public static void SaveUserOccupation(string occupation)
		{
			try
			{
				Me.occupation = occupation;
				_DB.Update(Me);

				// Upload new occupation on API server
				UserProfile apiProfile = Me.AsUserProfile();
				Task.Run(() =>
				{
					bool result = Api.Instance.UpdateProfile(apiProfile);
				});
			}
			catch (Exception ex)
			{
				App.Error("Save user occupation error: " + ex.Message, "Oops!", "OK");
			}
		}

		public static async Task<bool> SaveUserAvatar(string base64picture)
		{
			try
			{
				Me.profile_picture = base64picture;
				// Produces a name from "0.jpg" to "999.jpg". The seed comes from the tick count
				// cast to int.
				Me.profile_picture_name = new Random((int)DateTime.Now.Ticks).Next(1000) + ".jpg";
				_DB.Update(Me);

				var apiProfile = Me.AsUserProfile();

				bool apiResult = false;
				// Awaited so the caller gets the API result. The local row is already saved even
				// when that result is false.
				await Task.Run(() =>
				{
					apiResult = Api.Instance.UpdateProfile(apiProfile);
				});

				return apiResult;
			}
			catch (Exception ex)
			{
				App.Error("Save profile photo error: " + ex.Message, "Oops!", "OK");
			}

			return false;
		}

		public static void SaveUserName(string name)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(name))
				{
					return;
				}

				// At least two words are required, so a single name such as "Ann" is ignored.
				// last_name takes everything after the first space of the original string: "Mary
				// Ann Lee" gives first "Mary" and last "Ann Lee".
				string[] captions = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (captions.Length < 2)
				{
					return;
				}

				Me.first_name = captions[0].Trim();
				Me.last_name = name.Substring(name.IndexOf(' ') + 1).Trim();
				_DB.Update(Me);

				// Upload new name on API server
				var apiProfile = Me.AsUserProfile();
				Task.Run(() =>
				{
					bool result = Api.Instance.UpdateProfile(apiProfile);
				});
			}
			catch (Exception ex)
			{
				App.Error("Save user name error: " + ex.Message, "Oops!", "OK");
			}
		}

		public static void SaveLocation(string location)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(location))
				{
					return;
				}

				Me.location = location.Trim();
				_DB.Update(Me);

				// Upload new location on API server
				var apiProfile = Me.AsUserProfile();
				Task.Run(() =>
				{
					bool result = Api.Instance.UpdateProfile(apiProfile);
				});
			}
			catch (Exception ex)
			{
				App.Error("Save location error: " + ex.Message, "Oops!", "OK");
			}
		}

		public static void UpdateDbOnRegistration()
		{
			try
			{
				var profile = Me;
				profile.is_registered_on_device = true;
				// Registration resets the free review allowance to 3.
				profile.remaining_free_reviews = 3;
				_DB.Update(profile);
			}
			catch (Exception ex)
			{
				App.Error("SaveRegisteredOnDevice error: " + ex.Message, "Oops!", "OK");
			}
		}

		[TraceCall]
		public static void OnLibraryLoaded()
		{
			try
			{
				Me.is_library_loaded = true;
				IsLibraryLoaded = true;
				_DB.Update(Me);
			}
			catch (Exception ex)
			{
				App.Error("On library loaded error: " + ex.Message, "Oops!", "OK");
			}
		}

		public static void SaveNotificationsEnabled()
		{
			try
			{
				// A missing or logged-out user throws into the catch, which shows the error
				// dialog.
				if (Me?.is_logged_in != true)
				{
					throw  new Exception("User was not logged-in");
				}

				Me.is_notifications_enabled = true;
				// Saved in the background through MainRepository.UpdateRetry rather than the
				// synchronous _DB.Update.
				_ = Task.Run(() => MainRepository.UpdateRetry(Me));

				// Upload new profile on API server
				var apiProfile = Me.AsUserProfile();
				Task.Run(() =>
				{
					bool result = Api.Instance.UpdateProfile(apiProfile);
				});

				Logger.Log($"NOTIFICATIONS ENABLED: profile.is_notifications_enabled = true and saved to database");
			}
			catch (Exception ex)
			{
				App.Error("Save notifications enabled error: " + ex.Message, "Oops!", "OK");
			}
		}

		public static void SaveReviewSettings(double? currentFontSize, bool? isDarkTheme)
		{
			try
			{
				if (Me?.is_logged_in != true)
				{
					throw  new Exception("User was not logged-in");
				}

				// Null arguments are stored as null and clear earlier settings, unlike
				// SaveTrackingFlags, which skips nulls.
				Me.custom_font_size = currentFontSize;
				Me.is_dark_theme = isDarkTheme;
				_DB.Update(Me);
			}
			catch (Exception ex)
			{
				App.Error("Save review settings error: " + ex.Message, "Oops!", "OK");
			}
		}

		public static void SaveTrackingFlags(
			bool? isQuizSectionOpened,
			bool? isOldReviewOpened,
			bool? isForYouSectionOpened = null,
			bool? isMarkAsReadReviewPopupShown = null,
			bool? isHighlightsIntroShown = null,
			bool? isAudioAchievements = null,
			bool? isListenOnTheGoPopupShown = null)
		{
			try
			{
				// Only non-null arguments overwrite a flag; null leaves the stored value
				// unchanged.
				if (isQuizSectionOpened != null)
				{
					Me.is_quiz_section_opened = isQuizSectionOpened;
				}

				if (isOldReviewOpened != null)
				{
					Me.is_old_review_opened = isOldReviewOpened;
				}

				if (isForYouSectionOpened != null)
				{
					Me.is_for_you_opened = isForYouSectionOpened;
				}

				if (isMarkAsReadReviewPopupShown != null)
				{
					Me.is_mark_as_read_review_popup_shown = isMarkAsReadReviewPopupShown;
				}

				if (isHighlightsIntroShown != null)
				{
					Me.is_highlights_popup_shown = isHighlightsIntroShown;
				}

				if (isAudioAchievements != null)
				{
					Me.is_audio_achievements_popup_shown = isAudioAchievements;
				}

				if (isListenOnTheGoPopupShown != null)
				{
					Me.is_listen_on_the_go_popup_shown = isListenOnTheGoPopupShown;
				}

				_ = Task.Run(() => MainRepository.UpdateRetry(Me));
			}
			catch (Exception ex)
			{
				App.Error("Save tracking flags error: " + ex.Message, "Oops!", "OK");
			}
		}

		public static void Logout()
		{
			try
			{
				// The row is kept with its token cleared, and Me is not reset.
				// TryGetActiveUserEmailAndId can still return this row when it is the only one.
				Me.is_logged_in = false;
				Me.is_library_loaded = false;
				Me.token = null;

				IsLibraryLoaded = false;
				IsPodcastsLoaded = false;
				IsHighlightsLoaded = false;

				_DB.Update(Me);
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to Logout", ex);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[HandleExceptions]
		private static void SetLoggedIn(LocalUserProfile currentUser)
		{
			// Materialized before the loop so rows can be updated while iterating.
			var all = LocalUserProfiles.ToList();
			foreach (var user in all.Where(u => u.is_logged_in))
			{
				if (user.is_logged_in)
				{
					user.is_logged_in = false;
					_DB.Update(user);
				}
			}

			currentUser.is_logged_in = true;
			_DB.Update(currentUser);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[HandleExceptions]
		private static void DumpProfileToLog(LocalUserProfile profile)
		{
			// The filter rejects password, token, any non-string value (a null length compared
			// with 100 gives false), and strings of 100 or more characters, such as a base64
			// picture.
			var userToDump = new LocalUserProfile();
			userToDump.Map(
				profile,
				(val, name) => name != nameof(LocalUserProfile.password) &&
					name != nameof(LocalUserProfile.token) &&
					(val as string)?.Length < 100);
			string dump = userToDump.Dump();
			// Renames the key only in the logged text; the profile itself is unchanged.
			dump = dump.Replace("is_notifications_enabled", "user_allowed_notifications_in_popup");
			Logger.Log($"User info:" + Environment.NewLine + dump, null);
		}

		[TraceCall]
		public static bool IsLoggedIn()
		{
			try
			{
				// Reassigns Me, leaving it null when no row is flagged as logged in.
				Me = LocalUserProfiles.FirstOrDefault(u => u.is_logged_in);
				return Me != null;
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to check IsLoggedIn", ex);
				return false;
			}
		}

		public static (string mail,string accountId) TryGetActiveUserEmailAndId()
		{
			try
			{
				LocalUserProfile user = null;
				// A single stored row is returned whether or not it is logged in. Otherwise the
				// logged-in row is used, and a missing row or any exception yields the "<unknown>"
				// pair.
				if (LocalUserProfiles.Count() == 1)
				{
					user = LocalUserProfiles.First();
					return (user.email, user.account_id);
				}

				user = LocalUserProfiles.FirstOrDefault(u => u.is_logged_in);
				if (user == null) throw new Exception();

				return (user.email, user.account_id);

			}
			catch (Exception)
			{
				return ("<unknown>", "<unknown>");
			}
		}

		public static bool IsShowIPadAlertAndUpdateDB()
		{
			try
			{
				// With no stored profiles it returns true without recording anything.
				if (LocalUserProfiles.Any() == false)
				{
					return true;
				}

				// Marks the first unshown row, so once every row is marked the method returns
				// false.
				var notYetShown = LocalUserProfiles.FirstOrDefault(x => x.is_ipad_notification_shown == false);

				// Max only one time for user!
				if (notYetShown != null)
				{
					notYetShown.is_ipad_notification_shown = true;
					_DB.Update(notYetShown);
					return true;
				}

				return false;
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
				return false;
			}
		}

		public static int GetRemainingDefaultFreeReviewsToShow()
		{
			try
			{
				// Returns 0 when there is no user or the count is null.
				return Me?.remaining_free_reviews ?? 0;
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to get number of FreeReviewsToShow", ex);
				return 0;
			}
		}

		[HandleExceptionsAlert(true)]
		public static void SetRemainingDefaultFreeReviewsToShow(int number)
		{
			// Without a user the value is silently dropped.
			if (Me == null)
			{
				return;
			}

			Me.remaining_free_reviews = number;
			_DB.Update(Me);
		}

		/// <summary>
		/// Values are explicit numbers. Anonymous is never assigned by UpdateUserType.
		/// </summary>
		public enum UserType
		{
			Anonymous = 0,
			Free = 1,
			Paid = 2,
			Trial = 3,
		}
	}
}
