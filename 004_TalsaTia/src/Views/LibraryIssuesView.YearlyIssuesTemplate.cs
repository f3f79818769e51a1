using FFImageLoading;
using TalsaTia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TalsaTia.Views
{
    public partial class LibraryIssuesView : ContentView
    {
        /// <summary>
        /// Builds the visual tree for one year's group. Each binding is resolved against the group
        /// item, so that item must expose "Year" and "Issues".
        /// </summary>
        private object CreateYearlyIssuesTemplate()
        {
            var yearLabel = new Label
            {
                StyleId = "yearLabel"
            };
            yearLabel.SetBinding(Label.TextProperty, "Year");
            yearLabel.Style = FindStyle("SectionTitle");

            var viewAllLabel = new Label
            {
                Text = "View all",
                Style = FindStyle("ViewAll")
            };
            // This rebinds only this label's context to the issues list. The year label and
            // collection keep the group item.
            viewAllLabel.SetBinding(BindableObject.BindingContextProperty, "Issues");
            // The tap handler receives the issues list as BindingContext, so the year travels in
            // ClassId. It is read from the year label's BindingContext, which is still the group
            // item.
            viewAllLabel.SetBinding(Element.ClassIdProperty, new Binding("BindingContext.Year", source: yearLabel));
            var viewAllTap = new TapGestureRecognizer();
            viewAllTap.Tapped += ViewAllYearlyIssues_Tapped;
            viewAllLabel.GestureRecognizers.Add(viewAllTap);

            var headerGrid = new Grid
            {
                Margin = new Thickness(15, 0, 15, 15)
            };
            headerGrid.Children.Add(yearLabel);
            headerGrid.Children.Add(viewAllLabel);

            var issuesCollection = new CollectionView
            {
                Style = FindStyle("CollectionView"),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                ItemTemplate = CreateIssueItemTemplate()
            };
            issuesCollection.SetBinding(ItemsView.ItemsSourceProperty, "Issues");

            var layout = new StackLayout();
            layout.Children.Add(headerGrid);
            layout.Children.Add(issuesCollection);
            return layout;
        }

#if REPEATED_PIECE // repeat of FindStyle kept in LibraryIssuesView.cs
        private Style FindStyle(string key)
        {
            // Page resources are checked before application resources. A key found with a
            // non-Style value yields null instead of falling through.
            if (Resources != null && Resources.TryGetValue(key, out var localValue))
                return localValue as Style;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                return appValue as Style;
            return null;
        }
#endif
    }
}
