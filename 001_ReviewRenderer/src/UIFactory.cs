/*
 * Builds Xamarin.Forms views for the parts of a rendered review: chapters, plain and styled text,
 * key points, quotes, fact boxes, images, videos and study references. Most block builders wrap a
 * UIFactoryViewModel in a ContentView whose ControlTemplate is looked up by key in the application
 * resources, so the look and most content come from bindings in those templates. Key points,
 * quotes and study references also search the templated visual tree after the template is applied
 * and add or change child views in code. Text builders return selectable labels created by
 * UIFactoryViewModel.
 */
using static ReviewRenderer.ReviewDOM;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ReviewRenderer
{
    /// <summary>
    /// Stateless factory: each method creates new views, and the only shared state is the
    /// application resource dictionary it reads from.
    /// </summary>
    public class UIFactory
    {
        /// <summary>
        /// Single shared instance, created once when the class is first used.
        /// </summary>
        public static UIFactory Instance { get; } = new UIFactory();

        /// <summary>
        /// TryGetValue leaves resource null when the key is absent, so a missing template gives a
        /// null ControlTemplate; a resource of another type makes the cast throw.
        /// </summary>
        private ControlTemplate GetTemplate(string key)
        {
            object resource;
            Xamarin.Forms.Application.Current.Resources.TryGetValue(key, out resource);
            return (ControlTemplate)resource;
        }

        /// <summary>
        /// Same lookup as GetTemplate but for styles; a missing key yields a null Style.
        /// </summary>
        private Style GetStyle(string key)
        {
            object resource;
            Xamarin.Forms.Application.Current.Resources.TryGetValue(key, out resource);
            return (Style)resource;
        }

        /// <summary>
        /// Applies the R_KeyPoints template, then finds the templated StackLayout whose StyleId is
        /// R_Keypoints_Block and appends one selectable label per key point; if that block is not
        /// found, the labels are created but never added.
        /// </summary>
        public ContentView KeyPoints(UIFactoryViewModel viewModel)
        {
            var kp = new ContentView();
            kp.BindingContext = viewModel;
            kp.ControlTemplate = GetTemplate("R_KeyPoints");
            var root = kp;
            StackLayout block = VisualTreeHelper.GetChildren<StackLayout>(root).FirstOrDefault(s => s.StyleId == "R_Keypoints_Block");

            // Prefix increment means ids start at 1001, so three key points get labels 1001, 1002
            // and 1003.
            int labelId = 1000;

            foreach (string keyPoint in viewModel.KeyPoints)
            {     
                Label lbl = UIFactoryViewModel.CreateSelectableLabel(++labelId);
                lbl.Text = keyPoint;
                block?.Children?.Add(lbl);
            }
            return root;
        }

        /// <summary>
        /// Wraps the list in a new view model so it can reach the template-based overload.
        /// </summary>
        public ContentView KeyPoints(List<string> keyPoints)
        {
            return KeyPoints(new UIFactoryViewModel { KeyPoints = keyPoints });
        }

        /// <summary>
        /// Returns a styled container holding only the chapter header label as its first child.
        /// </summary>
        public StackLayout StartChapter(string text)
        {
            var container = new StackLayout();
            container.Style = GetStyle("R_ChapterRoot");
            Label headerLabel = ChapterHeader(text);
            container.Children.Add(headerLabel);
            return container;
        }

        private Label ChapterHeader(string text)
        {
            var label = new Label();
            label.Style = GetStyle("R_ChapterHeader");

            label.Text = text;
            return label;
        }

        public Label RawText(string text)
        {
            // Plain text with no font changes beyond what the label factory sets.
            var label =  UIFactoryViewModel.CreateSelectableLabelWithId();
            label.Text = text;
            return label;
        }

        public Label BoldText(string text)
        {
            var label = UIFactoryViewModel.CreateSelectableLabelWithId();
            label.Text = text;
            label.FontAttributes = FontAttributes.Bold;
            // Sets a named font family as well as the bold attribute, so the bold look depends on
            // that font being available.
            label.FontFamily = "LatoBold";
            return label;
        }

        public Label ItalicText(string text)
        {
            var label = UIFactoryViewModel.CreateSelectableLabelWithId();
            label.Text = text;
            label.FontAttributes = FontAttributes.Italic;
            return label;
        }

        public Label UnderlinedText(string text)
        {
            var label = UIFactoryViewModel.CreateSelectableLabelWithId();
            label.Text = text;
            label.TextDecorations = TextDecorations.Underline;
            return label;
        }

        /// <summary>
        /// Turns each sub-item into one span of a single label, so mixed styles flow as one
        /// paragraph; a null item gives an empty selectable label.
        /// </summary>
        public Label FormattedText(FormattedTextItem item)
        {

            if (item == null)
            {
                return UIFactoryViewModel.CreateSelectableLabelWithId();
            }
            var formattedString = new FormattedString();
            foreach (var subItem in item.SubItems)
            {
                switch (subItem.Type)
                {
                    case ReviewDOM.Type.BoldText:
                        formattedString.Spans.Add(new Span { Text = subItem.Content, FontAttributes = FontAttributes.Bold });
                        break;
                    case ReviewDOM.Type.ItalicText:
                        formattedString.Spans.Add(new Span { Text = subItem.Content, FontAttributes = FontAttributes.Italic });
                        break;
                    case ReviewDOM.Type.UnderlinedText:
                        formattedString.Spans.Add(new Span { Text = subItem.Content, TextDecorations = TextDecorations.Underline });
                        break;
                    case ReviewDOM.Type.RawText:
                    // Any type not listed falls through to an unstyled span, the same as RawText.
                    default:
                        formattedString.Spans.Add(new Span { Text = subItem.Content });
                        break;
                }
            }
            var label = UIFactoryViewModel.CreateSelectableLabelWithId();
            label.FormattedText = formattedString;
            return label;
        }

        /// <summary>
        /// Applies the R_Quote template and adds the quote text label into the first Grid found in
        /// the templated tree.
        /// </summary>
        public ContentView Quote(UIFactoryViewModel viewModel)
        {
            var quote = new ContentView();
            quote.BindingContext = viewModel;
            quote.ControlTemplate = GetTemplate("R_Quote");
            Grid block = VisualTreeHelper.GetChildren<Grid>(quote).FirstOrDefault();

            
            // Uses the fixed id 2000, so every quote label gets the same id.
            var lbl = UIFactoryViewModel.CreateSelectableLabel(2000);
            lbl.Text = viewModel.QuoteText;
            lbl.TextColor = Color.FromHex("#3A608E");
            lbl.FontAttributes = (FontAttributes.Bold | FontAttributes.Italic);
            lbl.HorizontalOptions = LayoutOptions.Start;
            lbl.VerticalOptions = LayoutOptions.Start;
            lbl.Margin = new Thickness(30,30,10,0);
            lbl.FontSize = 22;
            block.Children.Add(lbl);
           
            return quote;
        }


        public ContentView Quote(string text)
        {
            return Quote(new UIFactoryViewModel { QuoteText = text});

        }

        /// <summary>
        /// The fact box content comes only from template bindings to FactBoxText; no children are
        /// added in code.
        /// </summary>
        public ContentView FactBox(UIFactoryViewModel viewModel)
        {
            var fb = new ContentView();
            fb.BindingContext = viewModel;
            fb.ControlTemplate = GetTemplate("R_FactBox");
            return fb;
        }

        public ContentView FactBox(string text)
        {
            return FactBox(new UIFactoryViewModel { FactBoxText = text });
        }

        /// <summary>
        /// Like FactBox, the image is shown purely through template bindings to ImagePath.
        /// </summary>
        public ContentView Image(UIFactoryViewModel viewModel)
        {
            var fig = new ContentView();
            fig.BindingContext = viewModel;
            fig.ControlTemplate = GetTemplate("R_Image");
            return fig;
        }

        public ContentView Image(string imagePath)
        {
            return Image(new UIFactoryViewModel { ImagePath = imagePath });
        }

        /// <summary>
        /// The video view is template-only; title, cover image and URL reach it through bindings.
        /// </summary>
        public ContentView Video(UIFactoryViewModel viewModel)
        {
            var video = new ContentView();
            video.BindingContext = viewModel;
            video.ControlTemplate = GetTemplate("R_Video");
            return video;
        }

        public ContentView Video(string title, string coverImagePath, string videoUrl)
        {
            return Video(new UIFactoryViewModel { VideoTitle = title, VideoCoverImage = coverImagePath, VideoUrl = videoUrl });
        }
        /// <summary>
        /// Builds a study reference as header, then link, then the optional items block, each a
        /// templated ContentView sharing the same view model.
        /// </summary>
        public StackLayout CreateStudyReference(UIFactoryViewModel viewModel)
        {
            var root = new StackLayout();
            root.BindingContext = viewModel;
            root.Style = GetStyle("R_StudyReferenceRoot");


            var header = new ContentView();
            header.BindingContext = viewModel;
            header.ControlTemplate = GetTemplate("R_StudyReferenceHeader");

            var refLink = new ContentView();
            refLink.BindingContext = viewModel;
            refLink.ControlTemplate = GetTemplate("R_StudyReferenceLink");

            root.Children.Add(header);
            root.Children.Add(refLink);
            // A null or empty StudyReferenceItems list skips the items block entirely.
            if (viewModel.StudyReferenceItems?.Any() == true)
            {
                var bodyLayout = new ContentView();
                bodyLayout.BindingContext = viewModel;
                bodyLayout.ControlTemplate = GetTemplate("R_StudyReferenceItems");

                // Runs after the template is set, because the link search walks the templated
                // children.
                ProcessReferenceItemsLinks(bodyLayout);
                root.Children.Add(bodyLayout);
            }
            return root;
        }

        /// <summary>
        /// Finds the StackLayout with ClassId StudyRefs and, for each Label child, pulls a URL out
        /// of the first span's text and makes the label tappable to open it.
        /// </summary>
        private void ProcessReferenceItemsLinks(ContentView refItems)
        {
            try
            {
                StackLayout root = VisualTreeHelper.GetChildren<StackLayout>(refItems)
                                                     .FirstOrDefault(s => s.ClassId == "StudyRefs");

                if (root == null) return;
                foreach (var child in root.Children)
                {
                    Label lbl = child as Label;
                    if (lbl?.FormattedText?.Spans?.Any() == true)
                    {
                        // Only the first span is examined; URLs in later spans are left as text.
                        string txt = lbl?.FormattedText?.Spans?[0]?.Text;
                        var indexOfLink = txt.IndexOf("https://");
                        if (indexOfLink < 0)
                        {
                            // An https address is searched for first; http is used only when no
                            // https is found.
                            indexOfLink = txt.IndexOf("http://");
                        }
                        if (indexOfLink >= 0)
                        {
                            // Takes everything from the scheme to the end of the text, trimmed, so
                            // the URL must be the last thing in the span: for text "Ref A "
                            // followed by a URL and a space, the URL is extracted and "Ref A "
                            // plus the space remains.
                            string refLink = txt.Substring(indexOfLink).Trim();
                            // Stores the URL on the label so the tap handler can read it back from
                            // the sender.
                            lbl.ClassId = refLink;
                            var refLinkSpan = lbl.FormattedText.Spans[0];
                            refLinkSpan.TextDecorations = TextDecorations.Underline;
                            // The URL itself is removed from the visible text; the underline
                            // applies to the remaining text of that span.
                            refLinkSpan.Text = txt.Replace(refLink, "");
                            var tapEvent = new TapGestureRecognizer();
                            tapEvent.Tapped += (s, e) =>
                            {
                                try
                                {
                                    // The sender is the label the recognizer was attached to.
                                    var label = (s as Label);
                                    Launcher.OpenAsync(label.ClassId);
                                }
                                catch (Exception ex)
                                {
                                    // Failures to open the link are shown to the user as an alert
                                    // instead of propagating.
                                    App.Alert("Unable to open link - " + ex.Message, "Oops!", "OK");
                                }
                            };

                            lbl.GestureRecognizers.Add(tapEvent);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
