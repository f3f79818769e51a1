using Xamarin.Forms;

namespace ReviewRenderer.ResourceDictionaries
{
    /// <summary>
    /// The R_* templates and styles that UIFactory builds the review from; merged into the App's
    /// resources by its Source, or by its type from another assembly.
    /// </summary>
    public partial class ReviewItemsResourceDictionary : ResourceDictionary
    {
        public ReviewItemsResourceDictionary()
        {
            InitializeComponent();
        }
    }
}
