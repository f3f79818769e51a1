/*
 * Code-behind for a page that gets one review as markdown, parses it and renders it into the
 * _reviewUI container. On appearing and on a parse-button click it runs Parse then Render: Parse
 * builds a URL for a fixed date, gets markdown for it through the ReviewParser singleton,
 * preprocesses images with an InternalCacheEngine and parses the result into
 * ReviewParser.Instance.DOM. Render hands that DOM to the RendererEngine singleton. The order
 * matters because Render reads the DOM that Parse leaves in shared singleton state. A slider and a
 * theme button forward font scale and theme changes to RendererEngine.
 */
using System;

namespace ReviewRenderer
{
    [System.ComponentModel.DesignTimeVisible(false)]
    public partial class MainPage
    {
        public MainPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each step feeds the next: the markdown from GetMd is replaced by its image-preprocessed
        /// text before parsing, so Parse works on the preprocessed version.
        /// </summary>
        void Parse()
        {
            string url = ReviewParser.GetReviewUrl("July", "5", "2021");
            string md = ReviewParser.Instance.GetMd(url);
            md = ReviewParser.Instance.PreprocessImages(md, new InternalCacheEngine());
            ReviewParser.Instance.Parse(md);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Parse();
            Render();
        }

        void Render()
        {
            RendererEngine.Instance.InitReviewLabels(null);
            RendererEngine.Instance.Render(_reviewUI, ReviewParser.Instance.DOM);
            // Render changes the children of _reviewUI, so the page asks the layout system to
            // measure it again.
            InvalidateMeasure();
        }

        /// <summary>
        /// Builds a fixed sample layout from UIFactory with default view-model data and no parsing.
        /// It clears _reviewUI first so repeated calls do not stack content; key points, the
        /// chapter and the study reference go directly into _reviewUI, while the body, fact box,
        /// quote, video, underlined text and image are nested inside the chapter view.
        /// </summary>
        void DummyRender()
        {
            _reviewUI.Children.Clear();
            UIFactoryViewModel defaultData = new UIFactoryViewModel();
            var keyPoints = UIFactory.Instance.KeyPoints(defaultData);
            _reviewUI.Children.Add(keyPoints);

            var paragraph = UIFactory.Instance.StartChapter("BACKGROUND & OBJECTIVE");
            _reviewUI.Children.Add(paragraph);

            var body = UIFactory.Instance.RawText("The vertical drop jump (VDJ) is a screening test intended to assess an athlete’s risk of anterior cruciate ligament (ACL) injury. Previous prospective studies using 3D motion capture have found mixed evidence for the VDJ test’s validity for injury prediction (1, 2). Based on motion capture’s limitations, it has been proposed that the human eye may be more adept at assessing injury risk during a VDJ."
                + Environment.NewLine + Environment.NewLine
                + "The purpose of this study was to determine whether coaches and sports medicine professionals can predict athletes’ risk of ACL injury from visual assessment of VDJ video.The study also investigated(1) whether there were differences in predictive ability between different professions, (2) how confident assessors were in their ratings, and(3) what criteria the assessors based their scores on.");
            paragraph.Children.Add(body);

            var factBox = UIFactory.Instance.FactBox(defaultData);
            paragraph.Children.Add(factBox);

            var quote = UIFactory.Instance.Quote(defaultData);
            paragraph.Children.Add(quote);

            var video = UIFactory.Instance.Video(defaultData);
            paragraph.Children.Add(video);

            var underlinedText = UIFactory.Instance.UnderlinedText("Correlation Between Changes in Pain and Changes in Muscle Function");
            paragraph.Children.Add(underlinedText);
            var image = UIFactory.Instance.Image(defaultData);
            paragraph.Children.Add(image);

            var studyReference = UIFactory.Instance.CreateStudyReference(defaultData);
            _reviewUI.Children.Add(studyReference);
        }

        /// <summary>
        /// Runs the whole cycle again, so a click calls GetMd again and rebuilds the DOM rather
        /// than re-rendering the previous one.
        /// </summary>
        private void Parse_Clicked(object sender, EventArgs e)
        {
            Parse();
            Render();
        }

        private void _textSlider_ValueChanged(object sender, Xamarin.Forms.ValueChangedEventArgs e)
        {
            // The slider value, a double, is passed straight through as the font scale.
            RendererEngine.Instance.OnFontScale(e.NewValue);
        }

        private void DarkThemeButton_Clicked(object sender, EventArgs e)
        {
            RendererEngine.Instance.SwitchTheme();
        }
    }
}
