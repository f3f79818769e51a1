/*
 * Re-registers the device with an Azure Notification Hub for a new push token and tag set. A hub
 * client is built from app constants and the current activity, and the unregister and register
 * calls then run on a worker thread. Failures inside and outside that thread are logged rather
 * than thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Plugin.CurrentActivity;
using WindowsAzure.Messaging;
using TalsaTia.Services;
using Android.OS;
using Android.App;

[assembly: Xamarin.Forms.Dependency(typeof(TalsaTia.Droid.Dependencies.NotificationHelperImplementation))]

namespace TalsaTia.Droid.Dependencies
{
    public class NotificationHelperImplementation : INotificationHelper
    {
        /// <summary>
        /// Because the method is async void, callers cannot await it or observe its errors, so both
        /// try/catch layers end the call by logging.
        /// </summary>
        public async void UpdateToken(string token, string[] subscriptionTags)
        {
            try
            {
                
                var hub = new NotificationHub(AppConstants.NotificationHubName, AppConstants.ListenConnectionString, Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity);
                
                // The hub's register and unregister calls block while they talk to the service, so
                // they run off the calling thread.
                await Task.Run(() =>
                {
                    try
                    {
                        hub.Unregister();
                        hub.Register(token, subscriptionTags);
                        
                      
                        Logger.Log("Push Notifications: new subscription TAGS registered: " + String.Join(",", subscriptionTags));
                    } 	
                    catch (Exception ex)
                    {
                        Logger.Error("Android Push Notifications: Unable to update token inside TASK", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Android Push Notifications: Unable to update token", ex);
            }
        }
    }
}
