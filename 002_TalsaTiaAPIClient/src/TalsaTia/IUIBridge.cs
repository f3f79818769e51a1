/*
 * View abstraction that the IApiEngine calls receive, with one call to block content and one to
 * unblock it.
 */
namespace TalsaTia
{
    public interface IUIBridge
    {
        void BlockContent();
        void UnblockContent();
    }
}
