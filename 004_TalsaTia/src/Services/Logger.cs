/*
 * Writes timestamped lines to a per-day text file under the app data directory and echoes them to
 * the console. The public methods pass work to private ilo_ methods. Debug writes only while
 * IsDebugMode is set, and that flag is read from or written to the local user profiles. Error also
 * passes exceptions to AC.TrackError when IsTrackErrors is on. The static constructor fixes the
 * file path once, so a process that runs past midnight keeps writing to the file named for the day
 * it started.
 */
using System;
using System.Linq;
using System.IO;
using SolvaVan.DAL;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;

namespace TalsaTia.Services
{
    [System.Diagnostics.DebuggerStepThrough]
    public abstract class Logger
    {
        static string _logPath;
        public static string LogPath => _logPath;
        public static bool IsTrackErrors { get; set; }
        public static bool IsDebugMode { get; set; }

        /// <summary>
        /// Level names for the level argument of Log.
        /// </summary>
        public static class LogLevel
        {
            public const string INFO = "INFO";
        }

        static Logger()
        {
            // The logs folder must exist before the first File.AppendAllText, which does not
            // create directories; the yyMMdd stamp gives one file per day of process start.
            Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "logs"));
            _logPath = Path.Combine(FileSystem.AppDataDirectory, "logs", "log" + DateTime.Now.ToString("yyMMdd") + ".txt");

        }

        [HandleExceptions]
        public static string GetLogs(int maxSize = int.MaxValue)
        {
            return ilo_GetLogs(maxSize);
        }

        [HandleExceptions]
        public static void SetDebugModeFromDB()
        {
            ilo_SetDebugModeFromDB();
        }

        [HandleExceptions]
        public static void UpdateDebugMode(bool isEnabled)
        {
            ilo_UpdateDebugMode(isEnabled);
        }

        /// <summary>
        /// Adds the exception's full ToString text after the message, then writes "[time]: LEVEL:
        /// message" to the file and the console; any failure is caught and dropped, so a logging
        /// call does not throw into its caller.
        /// </summary>
        public static void Log(string msg, Exception ex = null, string level = "INFO")
        {
            try
            {
                if (ex != null)
                    msg += Environment.NewLine + ex;
                // DateTime.Now.ToString() uses the current culture's format, so the timestamp
                // layout follows the device locale.
                string str = "[" + DateTime.Now.ToString() + "]: " + level + ": " + msg + Environment.NewLine;
                File.AppendAllText(_logPath, str);
                Console.WriteLine(str);
            }
            catch
            {

            }
        }

        internal static void Clear()
        {
            try
            {
                // The file is emptied rather than deleted, so the path stays valid for later
                // appends.
                File.WriteAllText(_logPath, "");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes a named step of a flow (such as a payment) to the log.
        /// </summary>
        public static void SubmitEvent(string eventName)
        {
            // EVENT lines go straight to Log, so they are written whether or not IsDebugMode is
            // set.
            Log(eventName, null, "EVENT");
        }

        [HandleExceptions]
        public static void Debug(string msg, Exception ex = null, string level = "TRACE")
        {
            ilo_Debug(msg, ex, level);
        }

        [HandleExceptions]
        public static void Error(string msg, Exception ex = null)
        {
            ilo_Error(msg, ex);
        }

        [HandleExceptions]
        public static void Error(Exception ex)
        {
            ilo_Error(ex);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string ilo_GetLogs(int maxSize = int.MaxValue)
        {
            var str = File.ReadAllText(_logPath);
            // Keeps the newest tail: with maxSize 1000 and a 5000-character log, characters 4000
            // to 4999 are returned.
            if (str.Length > maxSize)
            {
                str = str.Substring(str.Length - maxSize);
            }


            return str;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ilo_SetDebugModeFromDB()
        {
            // Debug mode is on if at least one local profile has the flag set; with no profiles it
            // is off.
            IsDebugMode = MainRepository.LocalUserProfiles.Where(p => p.is_debug_mode_enabled).Any();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ilo_UpdateDebugMode(bool isEnabled)
        {
            IsDebugMode = isEnabled;
            // Storing the flag on every profile makes a later SetDebugModeFromDB read back the
            // same value.
            foreach (var profile in MainRepository.LocalUserProfiles)
            {
                profile.is_debug_mode_enabled = isEnabled;
                MainRepository._DB.Update(profile);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ilo_Debug(string msg, Exception ex = null, string level = "TRACE")
        {
            if (IsDebugMode)
            {
                Log(msg, ex, level);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ilo_Error(string msg, Exception ex = null)
        {
            Log(msg, ex, "ERROR");
            // Message-only errors are logged but reach AC.TrackError only when an exception comes
            // with them.
            if (IsTrackErrors && ex != null)
            {
                AC.TrackError(ex, ("Logger.Error", msg));
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ilo_Error(Exception ex)
        {
            Log("#EXCEPTION: ", ex, "ERROR");
            if (IsTrackErrors)
            {
                AC.TrackError(ex);

            }
        }
    }
}
