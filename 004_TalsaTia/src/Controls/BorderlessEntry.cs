/*
 * Adds no members to Entry, so it behaves as Entry but is a distinct type.
 */
using Xamarin.Forms;

namespace TalsaTia.Controls {
	public class BorderlessEntry : Entry {
	}
}
