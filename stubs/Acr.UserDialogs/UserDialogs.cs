// Stand-in for Acr.UserDialogs: the compiled app only names its namespace (ProfilePage's using), so the namespace
// is all that stands here. A namespace is kept in an assembly only through a type in it, hence the one below.
namespace Acr.UserDialogs
{
	internal static class UserDialogs
	{
	}
}
