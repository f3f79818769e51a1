/*
 * Code-behind for a XAML content view; the constructor only loads its compiled markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Controls {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoadingIndicator : ContentView {
		public LoadingIndicator() {
			InitializeComponent();
		}
	}
}
