/*
 * Interface for objects that react to a back action through Back().
 */
namespace TalsaTia
{
    public interface IBackButtonHandler
    {
        void Back();
    }
}
