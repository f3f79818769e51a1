/*
 * Contract for updating a notification token together with the tags it subscribes to.
 */
namespace TalsaTia
{
    public interface INotificationHelper
    {
        void UpdateToken( string token, string[] subscriptionTags );
    }
}
