using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using TalsaTia.Models;

using MethodBoundaryAspect.Fody.Attributes;

using Newtonsoft.Json.Linq;

namespace TalsaTia.Services
{
    // PlatformDelegates allow us to register delegates on each platform so that PCL or shared code can execute platform code
    // without any significant performance penalty or advantage.

    public abstract class PlatformDelegates
    {
        /// <summary>
        /// The platform delegates list
        /// </summary>
        private static Dictionary<string, Func<object, object>> _platformDelegates = 
            new Dictionary<string, Func<object, object>>();

        /// <summary>
        /// Registers a delegate
        /// </summary>
        /// <param name="name">The name of the delegate.</param>
        /// <param name="func">The function which the delegate will call.</param>
        public static void RegisterDelegate(string name, Func<object, object> func)
        {
            // First registration wins: a later call with a name already present is ignored, so a
            // platform cannot replace a delegate once set. A null name throws
            // ArgumentNullException.
            if (!_platformDelegates.ContainsKey(name))
            {
                _platformDelegates[name] = func;
            }
        }

        /// <summary>
        /// Calls the delegate with the specified name if it exists. Returns the result of the delegate.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="data">WHen needed, some extra data to pass to the delegate method.</param>
        /// <returns></returns>
        public static object CallDelegate(string name, object data = null)
        {
            // An unregistered name yields null rather than throwing, so shared code runs unchanged
            // on a platform that registers nothing.
            if (_platformDelegates.ContainsKey(name))
            {
                // Exceptions thrown by the delegate propagate to the caller unchanged.
                return _platformDelegates[name](data);
            }

            return null;
        }

        /// <summary>
        /// Every wrapper below returns true only when the registered delegate returns true; missing
        /// delegates, null results and exceptions all give false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [HandleExceptionsAlert(returnDefaultValue: false)]
        public static bool CheckNotifications(object silent)
        {
            // The cast to bool? turns a null result into false; a delegate returning a non-bool
            // object makes the cast throw InvalidCastException, which the attribute turns into
            // false.
            return (bool?)CallDelegate("CheckNotifications", silent) == true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [HandleExceptionsAlert(returnDefaultValue: false)]
        public static bool AllowNotifications()
        {
            return (bool?)CallDelegate("AllowNotifications") == true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [HandleExceptionsAlert(returnDefaultValue: false)]
        public static bool DisablePlayerWaiting()
        {
            return (bool?)CallDelegate("DisablePlayerWaiting") == true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [HandleExceptionsAlert(returnDefaultValue: false)]
        public static bool IsPurchaseValid(object inAppPurchaseObj)
        {
            return (bool?)CallDelegate("IsPurchaseValid", inAppPurchaseObj) == true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [HandleExceptionsAlert(returnDefaultValue: false)]
        public static bool OpenSettings()
        {
            return (bool?)CallDelegate("OpenSettings") == true;
        }
    }
}
