// Stand-in for Acr.UserDialogs: no dialog is drawn; what the app asks for is written to the console log.
using System;

namespace Acr.UserDialogs
{
	public interface IUserDialogs
	{
		IDisposable Alert(string message, string title = null, string okText = null);
	}

	public class UserDialogs : IUserDialogs
	{
		public static IUserDialogs Instance { get; set; } = new UserDialogs();

		public IDisposable Alert(string message, string title = null, string okText = null)
		{
			Console.WriteLine("[UserDialogs] Alert: " + (title == null ? "" : title + ": ") + message);
			return new Closer();
		}

		class Closer : IDisposable { public void Dispose() { } }
	}
}
