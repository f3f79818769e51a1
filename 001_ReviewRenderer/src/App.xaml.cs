/*
 * Builds the app and the review screen. App makes a HighlightPage the root page and offers a
 * static Alert that any thread can call. InternalCacheEngine turns a remote URL into a file under
 * the app data directory, downloading it once and falling back to the URL itself on failure.
 * RendererEngine is a shared singleton that turns a ReviewDOM into Xamarin.Forms views inside a
 * caller's StackLayout, in the order header, body sections, study reference. As it renders, it
 * records the labels it finds with a category tag; font scaling, dark-theme recoloring and text
 * highlights later act on those records. InitReviewLabels must precede every Render, and stored
 * font size and theme are reapplied at the end of each Render.
 */
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace ReviewRenderer
{



    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();



            MainPage = new HighlightPage();
        }

        protected override void OnStart()
        {
            // Handle when your app starts

        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }

        /// <summary>
        /// Posts DisplayAlert to the main thread, so background code can call it. The returned Task
        /// is not awaited, so the catch covers only the scheduling call.
        /// </summary>
        public static void Alert(string text, string title = "Information", string ok = "OK")
        {
            try
            {
                Device.BeginInvokeOnMainThread(
                        () =>
                        {
                            Current.MainPage.DisplayAlert(title, text, ok);
                        }
                        );
            }
            catch (Exception ex)
            {

            }
        }

    }



    /// <summary>
    /// Keeps one local copy per remote resource, named from its URL so the same URL always maps to
    /// the same file.
    /// </summary>
    class InternalCacheEngine : ICacheEngine
    {
        string UrlToFilename(string url)
        {
            var ext = System.IO.Path.GetExtension(new Uri(url).LocalPath);
            url = url.Replace("https://resources.example/", "").Replace("http://content-api.example/content/app_content", "").Replace(".png", "");
            url = url.Replace(".md", "");
            url = url.Replace(".mp3", "");
            url = url.Replace(".", "_");
            url = url.Replace(" ", "_");
            url = url.Replace("%20", "_");
            url += ext;
            var invalids = System.IO.Path.GetInvalidFileNameChars();
            return String.Join("_", url.Split(invalids, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
        }
        string UrlToFilePath(string url)
        {
            var filename = UrlToFilename(url);
            return System.IO.Path.Combine(FileSystem.AppDataDirectory, filename);
        }

        /// <summary>
        /// Returns the local path when the file is cached or the download succeeds. On any failure
        /// it returns the URL unchanged, so the caller can still load the resource remotely.
        /// </summary>
        string SafeDownloadFile(string url, string filePath)
        {
            try
            {
                // Only a non-empty file already at the path counts as cached; the empty file made
                // after a failed download does not, so the URL is fetched again later.
                if (System.IO.File.Exists(filePath) && new System.IO.FileInfo(filePath).Length > 0)
                    return filePath;
                using (var webClient = new System.Net.WebClient())
                {
                    // Blocks the calling thread until the download ends.
                    webClient.DownloadFile(url, filePath);
                }
                return filePath;
            }
            catch (Exception)
            {
                try
                {
                    // Leaves a zero-length placeholder at the path. Dispose closes the handle at
                    // once, and errors from this step are ignored.
                    System.IO.File.Create(filePath).Dispose();
                }
                catch { }
                return url;
            }
        }
        /// <summary>
        /// The result is either a local file path or the original URL, depending on whether caching
        /// worked.
        /// </summary>
        public string GetImageFile(string url)
        {
            var filePath = UrlToFilePath(url);
            return SafeDownloadFile(url, filePath);
        }
    }

    /// <summary>
    /// Renders one review at a time into a caller's StackLayout. It keeps the label records and
    /// display settings between calls, so the same instance can restyle the current page.
    /// </summary>
    public class RendererEngine
    {

        /// <summary>
        /// Single shared instance. All screens using it share its labels, target layout and
        /// settings.
        /// </summary>
        public static RendererEngine Instance { get; } = new RendererEngine();
        /// <summary>
        /// Null means no custom size. When set, Render reapplies it to newly created labels.
        /// </summary>
        public double? CurrentFontSize { get; set; }
        public bool IsDarkTheme { get; set; }

        /// <summary>
        /// Reset to 0 at the start of each Render.
        /// </summary>
        public int CurrentLabelId { get; set; }

        /// <summary>
        /// Clears the label records and arms Render. Each external label is recorded with the
        /// External tag, so LabelInfo takes its original color from StyleId and its size from
        /// ClassId instead of from the label.
        /// </summary>
        public void InitReviewLabels(List<Label> externalLabels = null)
        {
            _reviewLabels.Clear();
            _isReviewLabelsInitialized = true;
            if (externalLabels == null || externalLabels.Count == 0)
                return;
            foreach (var externalLabel in externalLabels)
            {
                SaveOneLabel(externalLabel, LabelInfo.External);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException unless InitReviewLabels ran since the last Render, and
        /// ArgumentNullException for a null layout. Children are added header first, then body
        /// sections, then study reference. Font and theme are reapplied last because the new labels
        /// start with default styling.
        /// </summary>
        public void Render(StackLayout reviewUI, ReviewDOM reviewDOM)
        {
            if (!_isReviewLabelsInitialized)
            {
                throw new InvalidOperationException("Review labels not initialized");
            }
            if (reviewUI == null)
            {
                throw new ArgumentNullException(nameof(reviewUI));
            }
            // The flag is consumed before rendering, so a second Render, even after a failed one,
            // needs a fresh InitReviewLabels.
            _isReviewLabelsInitialized = false;
            _reviewUI = reviewUI;
            _reviewDOM = reviewDOM;
            CurrentLabelId = 0;

            // Old views are removed here, but their label records were already dropped by
            // InitReviewLabels.
            _reviewUI.Children.Clear();


            RenderHeader();
            RenderBody();
            RenderStudyReference();

            if (CurrentFontSize.HasValue)
                OnFontScale(CurrentFontSize.Value);
            if (IsDarkTheme)
                OnDarkTheme(true);
        }

        /// <summary>
        /// The "!= true" test returns early when the DOM, body or section list is null or the list
        /// is empty. Each section has its own catch, so a failing section is left out and the rest
        /// still render.
        /// </summary>
        private void RenderBody()
        {
            if (_reviewDOM?.Body?.Sections?.Any() != true)
                return;

            foreach (var bodySection in _reviewDOM.Body.Sections)
            {
                try
                {
                    RenderBodySection(bodySection);
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds one chapter layout: the title labels are tagged "header", and each item becomes a
        /// view with a tag that later picks its dark-theme handling. Items with an empty tag are
        /// plain body text.
        /// </summary>
        private void RenderBodySection(ReviewDOM.Section sectionDOM)
        {
            var stackLayout = UIFactory.Instance.StartChapter(sectionDOM.Title);
            SaveLabels(stackLayout,"header");
            foreach (var item in sectionDOM.Items)
            {
                View uiElement = null;
                var additionalInfo = "";

                switch (item.Type)
                {
                    case ReviewDOM.Type.RawText:
                        uiElement = UIFactory.Instance.RawText(item.Content);
                        break;
                    case ReviewDOM.Type.BoldText:
                        uiElement = UIFactory.Instance.BoldText(item.Content);
                        break;
                    case ReviewDOM.Type.ItalicText:
                        uiElement = UIFactory.Instance.ItalicText(item.Content);
                        break;
                    case ReviewDOM.Type.UnderlinedText:
                        uiElement = UIFactory.Instance.UnderlinedText(item.Content);
                        break;
                    case ReviewDOM.Type.FormattedText:
                        uiElement = UIFactory.Instance.FormattedText(item as ReviewDOM.FormattedTextItem);
                        break;
                    case ReviewDOM.Type.Factobox:
                        uiElement = UIFactory.Instance.FactBox(item.Content);
                        additionalInfo = "factbox";
                        break;
                    case ReviewDOM.Type.Quote:
                        uiElement = UIFactory.Instance.Quote(item.Content);
                        additionalInfo = "quote";
                        break;

                    case ReviewDOM.Type.YoutubeVideo:
                        // The item must be a VideoItem. Otherwise video is null, this line throws,
                        // and RenderBody drops the whole section.
                        var video = item as ReviewDOM.VideoItem;
                        uiElement = UIFactory.Instance.Video(video.Title, video.VideoImage, video.VideoUrl);
                        additionalInfo = "video";
                        break;
                    case ReviewDOM.Type.Image:
                        uiElement = UIFactory.Instance.Image(item.Content);
                        break;
                    // Shown as plain text but tagged "link". OnDarkTheme has no dark branch for
                    // this tag (or for factbox and video), so these labels keep their color in
                    // dark mode.
                    case ReviewDOM.Type.Link:
                        additionalInfo = "link";
                        uiElement = UIFactory.Instance.RawText(item.Content);
                        break;
                    default:
                        // Unknown item types skip the rest of this loop body and add nothing.
                        continue;

                }
                // A lone Label is recorded directly and a Layout is searched recursively. Other
                // views, such as images, are added but not recorded.
                if (uiElement is Label label)
                {
                    SaveOneLabel(label, additionalInfo);
                }
                else
                if (uiElement is Layout panel)
                {
                    SaveLabels(panel, additionalInfo);
                }
                stackLayout.Children.Add(uiElement);
            }
            // The chapter joins the page only after all its items are built, so an exception
            // partway through leaves out the whole section.
            _reviewUI.Children.Add(stackLayout);

        }

        /// <summary>
        /// Fills a view model for the study-reference footer and records its labels under "study
        /// reference". The footer is skipped entirely when the DOM has no StudyReference.
        /// </summary>
        private void RenderStudyReference()
        {
            var viewModel = new UIFactoryViewModel();
            var studyRef = _reviewDOM.StudyReference;
            if (studyRef == null)
                return;
            // Reference and Header must be non-null here; Author and AuthorImage may be null.
            viewModel.StudyRefLinkText = studyRef.Reference.Content;
            viewModel.StudyRefLinkUrl = studyRef.Reference.Url;
            viewModel.StudyRefAuthor = _reviewDOM.Header.Author?.Trim();
            viewModel.StudyReferenceItems = studyRef.SupportingReferences;
            viewModel.StudyRefAuthorImage = studyRef.AuthorImage?.Content;

            viewModel.InitMarkAsReadControl();

            StackLayout referenceUI = UIFactory.Instance.CreateStudyReference(viewModel);
            SaveLabels(referenceUI, "study reference");

            _reviewUI.Children.Add(referenceUI);
        }

        /// <summary>
        /// Renders the numbered key-point list, or nothing when there are no key points.
        /// </summary>
        void RenderHeader()
        {
            List<string> PrepareKeypoints()
            {
                List<string> keypoints = new List<string>();
                int i = 1;

                foreach (string keypoint in _reviewDOM.Header.KeyPoints)
                {
                    // Removes every "•" and "*". If the text then starts with a digit, exactly two
                    // characters are dropped: "2. Lower risk" becomes "Lower risk" and is
                    // renumbered as "1.    Lower risk". " 3. X", with a leading space left from a
                    // removed bullet, is not stripped.
                    string newStr = keypoint.Replace("•", "").Replace("*", "");
                    if (newStr.Length > 0 && char.IsDigit(newStr[0]))
                    {
                        newStr = newStr.Substring(2).Trim();
                    }
                    // Numbering restarts at 1 on each render and uses the list order, not the
                    // source numbers.
                    newStr = $"{i++}.    {newStr}";
                    keypoints.Add(newStr);
                }
                return keypoints;
            }


            var keypoints = PrepareKeypoints();

            if (keypoints.Count == 0)
            {
                return;
            }

            var keypointLabels = UIFactory.Instance.KeyPoints(keypoints);
            SaveLabels(keypointLabels, "key points");
            _reviewUI.Children.Add(keypointLabels);
        }

        /// <summary>
        /// Ignores null and non-Label views. Nothing prevents recording the same label twice.
        /// </summary>
        public void SaveOneLabel(View view, string relatedInfo)
        {
            if (view == null)
                return;
            if (!(view is Label label))
                return;
            _reviewLabels.Add(new LabelInfo(label, relatedInfo));
        }

        /// <summary>
        /// Descends only through Layout children. Children that are neither a Layout nor a Label
        /// are skipped, along with anything inside them.
        /// </summary>
        void SaveLabels(Layout panel, string relatedInfo)
        {
            if (panel == null || panel.Children.Count == 0)
                return;

            foreach (Element element in panel.Children)
            {
                if (element is Layout layout)
                {
                    SaveLabels(layout, relatedInfo);
                }
                else
                if (element is Label label)
                {
                    SaveOneLabel(label, relatedInfo);
                }
            }

        }

        /// <summary>
        /// Stores values only. Zero, negative or null sizes and a null theme leave the current
        /// settings unchanged, and nothing on screen changes until the next Render or an explicit
        /// OnFontScale or SwitchTheme.
        /// </summary>
        public void SetSettings(double? customFontSize, bool? isDarkTheme)
        {
            if (customFontSize.HasValue && customFontSize > 0)
                CurrentFontSize = customFontSize;
            if (isDarkTheme.HasValue)
                IsDarkTheme = isDarkTheme.Value;
        }

        /// <summary>
        /// Set by InitReviewLabels and cleared by Render. It enforces one Init per Render.
        /// </summary>
        bool _isReviewLabelsInitialized = false;
        StackLayout _reviewUI;
        ReviewDOM _reviewDOM;

        /// <summary>
        /// Kept after Render, because OnFontScale, OnDarkTheme and the highlight methods all work
        /// from these records until the next InitReviewLabels.
        /// </summary>
        List<LabelInfo> _reviewLabels = new List<LabelInfo>();

        private static readonly Color Black1 = Color.Black;
        private static readonly Color White = new Color(1, 1, 1);



        /// <summary>
        /// Pairs a rendered label with its original color and size and a category tag. The tag is
        /// one of the constants below or an empty string for plain body text, and restyling always
        /// starts from the stored originals.
        /// </summary>
        public class LabelInfo
        {
            public const string Header = "header";
            public const string KeyPoints = "key points";
            public const string StudyReference = "study reference";

            public const string Quote = "quote";
            public const string Factbox = "factbox";
            public const string Video = "video";
            public const string Link = "link";
            public const string External = "external";
            /// <summary>
            /// The initializer is replaced in the static constructor by the platform's default
            /// Label size, which is the base that font scaling measures from.
            /// </summary>
            private static readonly double DefaultFontSize = 14;

            static LabelInfo()
            {
                DefaultFontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));
            }

            public LabelInfo(Label label, string relatedInfo)
            {
                Label = label;

                OriginalTextColor = label.TextColor;
                OriginalFontSize = label.FontSize;
                RelatedInfo = relatedInfo;

                // External labels take their original color from the hex in StyleId and a fixed
                // size of 24 for a "title" ClassId, otherwise 18, ignoring their current values.
                if (RelatedInfo == External)
                {
                    OriginalTextColor = Color.FromHex(label.StyleId);
                    OriginalFontSize = label.ClassId == "title" ? 24 : 18;
                }

            }



            public Label Label { get; set; }
            public double OriginalFontSize { get; set; }
            public Color OriginalTextColor { get; set; }
            public string RelatedInfo { get; set; }

            /// <summary>
            /// Applies an offset, not a ratio, and always starts from the original size, so
            /// repeated calls never add up. With a base of 14, an original of 18 and a new size of
            /// 16, the label becomes 18 + 2 = 20.
            /// </summary>
            public void OnFontScale(double newFontSize)
            {
                Label.FontSize = OriginalFontSize + (newFontSize - DefaultFontSize);

            }

            public static readonly Color DarkThemeBackground = Color.FromHex("#2E323A");


            private static readonly Color DarkBlue = Color.FromHex("#3A608E");
            private static readonly Color LightBlue = Color.FromHex("#E5F0F6");
            private static readonly Color StripeBlue = Color.FromHex("#ADD1E4");
            private static readonly Color SripeDarkBlue = Color.FromHex("#284261");


            /// <summary>
            /// Selectable labels are told about the theme first in every case. Turning dark off
            /// restores the original color, resets category-specific block backgrounds and forces
            /// untagged labels to black. Turning dark on checks the tags in order and returns at
            /// the first match; factbox, video, link and non-title external labels match none and
            /// keep their color.
            /// </summary>
            public void OnDarkTheme(bool isDark)
            {
                if (Label is Controls.ISelectableLabel selectableLabel)
                    selectableLabel.OnDarkTheme(isDark);


                if (!isDark)
                {
                    Label.TextColor = OriginalTextColor;

                    if (RelatedInfo == Quote)
                        ApplyDarkThemeToQuote(false);

                    if (RelatedInfo == StudyReference)
                        ApplyDarkThemeToStudyReference(false);

                    if (RelatedInfo == KeyPoints)
                        ApplyDarkThemeToKeypoints(false);

                    if (string.IsNullOrEmpty(RelatedInfo))
                        Label.TextColor = Color.Black;

                    return;
                }
                // is dark

                // not headers
                if (string.IsNullOrEmpty(RelatedInfo))
                {
                    Label.TextColor = Color.White;
                    return;
                }

                // label-style headers
                if (RelatedInfo == External && Label.ClassId == "title")
                {
                    Label.TextColor = Color.White;
                    return;
                }

                // j/o header
                if (RelatedInfo == Header)
                {
                    Label.TextColor = Color.White;
                    return;
                }

                if (RelatedInfo == KeyPoints)
                {
                    ApplyDarkThemeToKeypoints(true);
                    return;
                }

                if (RelatedInfo == StudyReference)
                {
                    ApplyDarkThemeToStudyReference(true);
                    return;
                }

                if (RelatedInfo == Quote)
                {
                    ApplyDarkThemeToQuote(true);
                    return;
                }
            }

            /// <summary>
            /// Toggles the enclosing key-points block between DarkBlue and LightBlue and sets the
            /// label white or back to its original color.
            /// </summary>
            void ApplyDarkThemeToKeypoints(bool isDark)
            {
                // The keypoint block is found by walking up to the ancestor whose StyleId matches.
                var block = GetParentByStyleId(Label, "R_Keypoints_Block");
                if (block != null)
                    block.BackgroundColor = isDark ? DarkBlue : LightBlue;

                Label.TextColor = isDark ? Color.White : OriginalTextColor;

            }

            private void ApplyDarkThemeToStudyReference(bool isDark)
            {

                // The link block gets the stripe color, and its own ancestor with the background
                // StyleId gets the block color. The items block is then looked up separately,
                // starting again from the label.
                var block = GetParentByStyleId(Label, "R_StudyReferenceLink_Block");
                if (block != null)
                {
                    block.BackgroundColor = isDark ? SripeDarkBlue : StripeBlue;
                    var background = GetParentByStyleId(block, "R_StudyReferenceLink_Background");

                    if (background != null)
                        background.BackgroundColor = isDark ? DarkBlue : LightBlue;
                }


                block = GetParentByStyleId(Label, "R_StudyReferenceItems_Block");
                if (block != null)
                    block.BackgroundColor = isDark ? DarkBlue : LightBlue;

                Label.TextColor = isDark ? Color.White : OriginalTextColor;

            }

            /// <summary>
            /// Starts at the child's parent, not the child, and returns the first ancestor whose
            /// StyleId matches. If that ancestor is not a Layout, the result is null and the search
            /// stops there. A null child gives null.
            /// </summary>
            Layout GetParentByStyleId(View child, string styleId)
            {
                for (Element e = child?.Parent; e != null; e = e.Parent)
                {
                    if (e == null)
                        return null;
                    if (e.StyleId == styleId)
                        return e as Layout;
                }
                return null;
            }

            /// <summary>
            /// Expects the label's parent Layout to have an Image as its first child; that icon is
            /// swapped with the theme. Without such an image, nothing here changes.
            /// </summary>
            private void ApplyDarkThemeToQuote(bool isDark)
            {
                var firstChild = (Label.Parent as Layout)?.Children?.FirstOrDefault();
                if (firstChild != null && firstChild is Image image)
                {
                    image.Source = isDark ? "quote_review_dark.png" : "quote_review.png";
                    Label.TextColor = isDark ? Color.White : OriginalTextColor;
                }
            }
        }


        /// <summary>
        /// Scales every recorded label and then remembers the size so the next Render reapplies it.
        /// Any exception is swallowed, which leaves later labels unscaled and CurrentFontSize
        /// unchanged.
        /// </summary>
        public void OnFontScale(double newFontSize)
        {
            try
            {

                foreach (LabelInfo info in _reviewLabels)
                {

                    info.OnFontScale(newFontSize);
                }

                CurrentFontSize = newFontSize;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Needs a prior Render: with no target layout the first line throws, the catch swallows
        /// it, and IsDarkTheme keeps its old value.
        /// </summary>
        private void OnDarkTheme(bool isDark)
        {
            try
            {
                _reviewUI.BackgroundColor = isDark ? LabelInfo.DarkThemeBackground : Color.White;
                IsDarkTheme = isDark;

                foreach (LabelInfo info in _reviewLabels)
                {

                    info.OnDarkTheme(isDark);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Flips the stored theme and restyles the current page.
        /// </summary>
        public void SwitchTheme()
        {
            OnDarkTheme(!IsDarkTheme);
        }



        /// <summary>
        /// Compares the string form of each selectable label's LabelId and returns null when none
        /// match. A null labelId matches the first recorded label that is not an ISelectableLabel,
        /// since its id expression is also null.
        /// </summary>
        public Label GetLabelForHighlight(string labelId)
        {

            var label = _reviewLabels.Where(x => (x.Label as ReviewRenderer.Controls.ISelectableLabel)?.LabelId.ToString() == labelId
                                          ).FirstOrDefault()?.Label;

            return label;
        }

        /// <summary>
        /// Each label's old highlights are cleared only the first time one of its highlights
        /// appears in this call, so labels not mentioned keep theirs. Start and End arrive 1-based:
        /// Start 1, End 5 becomes HighlightText(0, 4, color). A null list throws inside the try and
        /// nothing changes.
        /// </summary>
        public void ShowHighlights(List<HighlightData> highlightsForRenderer)
        {
            try
            {
                // The query is deferred, so it rescans the records for every highlight.
                var labels = _reviewLabels.Where(x => x.Label is ReviewRenderer.Controls.ISelectableLabel);

                // Keyed by LabelId so several highlights on one label clear it only once.
                var modifiedLabels = new Dictionary<int, ReviewRenderer.Controls.ISelectableLabel>();
                foreach (var higlight in highlightsForRenderer)
                {
                    var labelForHighlight = labels.
                                                          FirstOrDefault(x =>
                                                                 (x.Label as ReviewRenderer.Controls.ISelectableLabel)?.LabelId.ToString() == higlight.LabelId);

                    if (labelForHighlight == null)
                        continue;
                    var selectableLabel = labelForHighlight.Label as ReviewRenderer.Controls.ISelectableLabel;
                    if (selectableLabel == null)
                        continue;

                    if (!modifiedLabels.ContainsKey(selectableLabel.LabelId))
                    {
                        selectableLabel.ClearHighlights();
                        modifiedLabels[selectableLabel.LabelId] = selectableLabel;
                    }


                    selectableLabel.HighlightText(higlight.Start - 1, higlight.End - 1, higlight.Color);


                }

                foreach (var selectableLable in modifiedLabels.Values)
                {
                    // Each foreach iteration has its own variable, so every queued action
                    // increments a different label's counter on the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        selectableLable.IsSyncedWithBackend++;
                    });
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Start and End are 1-based, as ShowHighlights converts them. LabelId is matched against
        /// the label's LabelId as a string, and Text is not read by this engine.
        /// </summary>
        public class HighlightData
        {
            public int Start { get; set; }
            public int End { get; set; }
            public string Color { get; set; }
            public string Text { get; set; }
            public string LabelId { get; set; }
        }
    }
}
