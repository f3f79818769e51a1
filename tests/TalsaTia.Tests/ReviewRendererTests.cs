/*
 * Checks ReviewParser and RendererEngine against one markdown-like review text. Parsing must split
 * the text into a header (image, title, author and bulleted key points), body sections of typed
 * items, and a study reference with its supporting references. Rendering must turn that DOM into
 * Xamarin.Forms views inside a StackLayout. Parse builds a new parser on each call, so each test
 * gets its own DOM. The class sits in the Forms collection because the render test sets the
 * process-wide Application.Current.
 */
using System;
using System.Linq;
using ReviewRenderer;
using Xamarin.Forms;
using Xunit;

namespace TalsaTia.Tests
{
    [Collection("Forms")]
    public class ReviewRendererTests
    {
        /// <summary>
        /// The lines are joined with the platform newline, so the expected raw text below is built
        /// with Environment.NewLine as well. The KEY POINTS and STUDY REFERENCE blocks feed the
        /// header and the reference, and only BACKGROUND and RESULTS remain as body sections.
        /// </summary>
        static readonly string Review = string.Join(Environment.NewLine,
            "![Image](https://img.example/header.png)",
            "# Knee review",
            "By **Dr Smith**",
            "",
            "## KEY POINTS",
            "* First point",
            "* Second point",
            "",
            "## BACKGROUND",
            "The first line.",
            "The second line.",
            "> A quote worth keeping.",
            "",
            "## RESULTS",
            "![Factbox](Fact box text)",
            "![Image](https://img.example/table1.png)",
            "",
            "## STUDY REFERENCE",
            "![Image](https://img.example/author.png)",
            "[Smith J (2020) A study](https://journal.example/study/1)",
            "",
            "SUPPORTING REFERENCE",
            "1. Jones (2019) https://journal.example/ref/2");

        /// <summary>
        /// The parsed result is read from the parser's DOM property once Parse has run.
        /// </summary>
        static ReviewDOM Parse()
        {
            var parser = new ReviewParser();
            parser.Parse(Review);
            return parser.DOM;
        }

        [Fact]
        public void Parse_gives_the_header_sections_and_study_reference_of_the_review()
        {
            var dom = Parse();
            string nl = Environment.NewLine;

            Assert.Equal("https://img.example/header.png", dom.Header.Image);
            Assert.Equal("Knee review", dom.Header.Title);
            Assert.Equal("Dr Smith", dom.Header.Author);
            // The asterisk of each key point comes back as a bullet character.
            Assert.Equal(new[] { "• First point", "• Second point" }, dom.Header.KeyPoints);

            Assert.Equal(new[] { "BACKGROUND", "RESULTS" }, dom.Body.Sections.Select(s => s.Title));
            var background = dom.Body.Sections[0].Items;
            Assert.Equal(new[] { ReviewDOM.Type.RawText, ReviewDOM.Type.Quote }, background.Select(i => i.Type));
            // Consecutive plain lines merge into one RawText item, each line ending in a newline.
            // The quote line becomes its own Quote item without the marker.
            Assert.Equal("The first line." + nl + "The second line." + nl, background[0].Content);
            Assert.Equal("A quote worth keeping.", background[1].Content);
            var results = dom.Body.Sections[1].Items;
            // The alt text of an image tag sets the item type. For Factobox the bracketed text is
            // the content, and for Image the URL is the content.
            Assert.Equal(new[] { ReviewDOM.Type.Factobox, ReviewDOM.Type.Image }, results.Select(i => i.Type));
            Assert.Equal("Fact box text", results[0].Content);
            Assert.Equal("https://img.example/table1.png", results[1].Content);

            // Under STUDY REFERENCE the image becomes the author image, and the link splits into
            // its text and URL. The numbered line after SUPPORTING REFERENCE is kept whole, link
            // included.
            Assert.Equal("https://img.example/author.png", dom.StudyReference.AuthorImage.Content);
            Assert.Equal("Smith J (2020) A study", dom.StudyReference.Reference.Content);
            Assert.Equal("https://journal.example/study/1", dom.StudyReference.Reference.Url);
            Assert.Equal(new[] { "1. Jones (2019) https://journal.example/ref/2" }, dom.StudyReference.SupportingReferences);
        }

        [Fact]
        public void Parse_keeps_a_heading_right_after_the_key_points_a_leading_video_and_bold_italic_text()
        {
            // Here KEY POINTS runs straight into METHODS with no blank line between them, and
            // METHODS must still open a section.
            var parser = new ReviewParser();
            parser.Parse(string.Join(Environment.NewLine,
                "# Hip review",
                "By Dr Lee",
                "## KEY POINTS",
                "* One point",
                "## METHODS",
                "![https://video.example/v1](https://img.example/cover.png)",
                "A ***very*** strong claim."));

            var methods = Assert.Single(parser.DOM.Body.Sections);
            Assert.Equal("METHODS", methods.Title);
            // An image tag whose alt text is a URL is read as a video with that URL. The bold
            // italic line must follow it as the second and last item.
            var video = Assert.IsType<ReviewDOM.VideoItem>(methods.Items[0]);
            Assert.Equal("https://video.example/v1", video.VideoUrl);
            Assert.Equal(2, methods.Items.Count);
        }

        [Fact]
        public void Render_fills_the_review_templates_with_the_review_text()
        {
            // Xamarin.Forms is initialised and an Application is set before any view is made. The
            // engine's labels are set up before Render fills the StackLayout.
            FormsPlatform.Init();
            Application.Current = new ReviewRenderer.App();
            var reviewUI = new StackLayout();

            RendererEngine.Instance.InitReviewLabels();
            RendererEngine.Instance.Render(reviewUI, Parse());

            // Key points, one chapter per section (the one with the quote kept), the study reference.
            Assert.Equal(4, reviewUI.Children.Count);
            // Key points render numbered in order, with the point text at the end of each label.
            var texts = reviewUI.Descendants().OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains(texts, t => t.StartsWith("1.") && t.EndsWith(" First point"));
            Assert.Contains(texts, t => t.StartsWith("2.") && t.EndsWith(" Second point"));
            // Child 1 is the BACKGROUND chapter that follows the key points. Its title label comes
            // first, and the merged raw text stays a single label.
            var background = (Layout<View>)reviewUI.Children[1];
            var backgroundTexts = background.Descendants().OfType<Label>().Select(l => l.Text).ToList();
            Assert.Equal("BACKGROUND", backgroundTexts[0]);
            Assert.Contains("The first line." + Environment.NewLine + "The second line." + Environment.NewLine, backgroundTexts);
            Assert.Contains("A quote worth keeping.", backgroundTexts);
            Assert.Contains("Fact box text", texts);
            Assert.Contains("Smith J (2020) A study", texts);
            // A supporting reference's link is taken out of its text and kept for the tap.
            var reference = reviewUI.Descendants().OfType<Label>().Single(l => l.ClassId == "https://journal.example/ref/2");
            Assert.Equal("1. Jones (2019) ", reference.FormattedText.Spans[0].Text);
            Assert.Single(reference.GestureRecognizers);
        }
    }
}
