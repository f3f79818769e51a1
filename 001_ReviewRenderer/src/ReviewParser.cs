/*
 * Turns a review's markdown text into a ReviewDOM made of header fields, titled body sections of
 * typed items, and a study reference with supporting references. GetMd gets the text from a local
 * cache file or downloads it. PreprocessImages can swap image URLs for cached local paths before
 * parsing. Parse splits the text into lines, then runs header and body parsing over one shared
 * cursor (_lines and _curLine), so each step resumes where the previous one stopped. Some steps
 * move that cursor back by one to put a line back for the next reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xamarin.Essentials;

namespace ReviewRenderer
{
    public class ReviewParser
    {
        /// <summary>
        /// Shared instance; DOM and the cursor are instance state, so all users of Instance share
        /// one parse result at a time.
        /// </summary>
        public static ReviewParser Instance { get; } = new ReviewParser();
        public ReviewDOM DOM { get; set; } = new ReviewDOM();

        /// <summary>
        /// Built from GetReviewUrl, so its file name is Review2March2020.md; May_1_2020 is a
        /// literal with the same path pattern.
        /// </summary>
        public static readonly string March_2_2020 = GetReviewUrl("March", "2", "2020");
        public const string May_1_2020 = "https://reviews.example/m.app/EN/2020/May/.md/Review1May2020.md";

        /// <summary>
        /// _content holds the last downloaded text; _lines and _curLine are the line buffer and
        /// read position that every Get and Read helper below shares.
        /// </summary>
        public string _content; 
        public List<string> _lines = new List<string>();
        private int _curLine;
        /// <summary>
        /// Fills a fixed path pattern whose file name is Review + number + Month + year + .md, e.g.
        /// ("March", "2") with the default year gives Review2March2020.md.
        /// </summary>
        public static string GetReviewUrl(string Month, string number, string year = "2020")
        {
            return $"https://reviews.example/m.app/EN/{year}/{Month}/.md/Review{number}{Month}{year}.md";
        }
        /// <summary>
        /// Cache-first fetch: the cache file takes the URL's last path segment as its name inside
        /// the app data directory. A readable cached copy is returned without any network call;
        /// otherwise the text is downloaded, a copy is written for next time, and the downloaded
        /// text is returned.
        /// </summary>
        public string GetMd(string url)
        {
            string filePath = Path.GetFileName(new Uri(url).LocalPath);
            filePath = Path.Combine(FileSystem.AppDataDirectory, filePath);
            if (File.Exists(filePath))
            {
                // A read error falls through to downloading again instead of failing.
                try
                {
                    return File.ReadAllText(filePath);
                }
                catch
                {

                }
            }
            _content = "";
            using (var w = new WebClient())
            {
                // A download failure is not caught here, so it propagates to the caller.
                _content = w.DownloadString(url);
                // A failed cache write is ignored; the caller still gets the downloaded text, and
                // the next call downloads again.
                try
                {
                    File.WriteAllText(filePath, _content);
                }
                catch
                {

                }
            }
            return _content;
        }

        public string PreprocessImages(string mdText, ICacheEngine cacheEngine)
        {
            var regex = new System.Text.RegularExpressions.Regex(@"(?<Protocol>\w+):\/\/(?<Domain>[\w@][\w.:@]+)\/?[\w\.?=%&=\-@/$,]*");
            // Matches come from the text as it was passed in, so reassigning mdText inside the
            // loop does not change what is enumerated.
            foreach (var match in regex.Matches(mdText))
            {
                var val = ((System.Text.RegularExpressions.Match)match).Value;
                if (val.EndsWith(".png") || val.EndsWith(".jpeg"))
                {
                    var localImg = cacheEngine.GetImageFile(val);
                    mdText = mdText.Replace(val, localImg);
                }
            }
            return mdText;
        }

        /// <summary>
        /// Returns the line at the cursor and advances it, or null once the cursor reaches the end;
        /// an out-of-range cursor also yields null instead of throwing.
        /// </summary>
        private string GetNextLine()
        {
            try
            {
                if (_curLine == this._lines.Count) return null;
                return this._lines[_curLine++];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads forward and returns the first line the predicate does not skip. The predicate is
        /// also called with null at end of input, so it must accept null; if it skips null, the
        /// loop ends and null is returned.
        /// </summary>
        private string GetNextWithSkip(Predicate<string> skipFn)
        {
            string s = null;
            do
            {
                s = GetNextLine();
                if (!skipFn(s)) return s;
            } while (s != null);
            return null; 
        }

        private string GetNextSkipEmptyLines()
        {
            // Skips blank and whitespace-only lines; null also counts as blank, so end of input
            // returns null.
            return GetNextWithSkip(s => String.IsNullOrWhiteSpace(s));
        }

        /// <summary>
        /// Resets the cursor, splits on the platform's newline sequence while keeping empty lines
        /// (which end item lists), and builds a fresh DOM. Header parsing must run first, because
        /// body parsing starts on whatever line the header left the cursor at.
        /// </summary>
        public void Parse(string content)
        {
            _curLine = 0; // at first line
            this._lines = content.Split(new string[] { Environment.NewLine }, StringSplitOptions.None).ToList();
            DOM = new ReviewDOM();
            ParseHeader();
            ParseBody();
        }

        /// <summary>
        /// Expected order, with blank lines allowed between parts: an optional image line, the
        /// title, the author line, then an optional "## Key points" heading followed by a list.
        /// </summary>
        private void ParseHeader()
        {
            var dom = this.DOM.Header;
            var line = GetNextSkipEmptyLines();
            if (line == null) return;

            //header
            if (line.Trim().ToLower().StartsWith("![image"))
            {
                dom.Image = line;
            }
            else {
                // The line just read is not an image, so the cursor moves back one and the same
                // line is read again as the title.
                _curLine--; //reset to the same line
            }
            dom.Title = GetNextSkipEmptyLines();
            // Removes the text "By" and trims, e.g. "By A. Writer" becomes "A. Writer"; null
            // passes through when input ends.
            dom.Author = GetNextSkipEmptyLines()?.Replace("By", "")?.Trim();
            // The heading test ignores "##", surrounding spaces and case. For any other line the
            // cursor moves back, so the body starts on that line.
            if (GetNextSkipEmptyLines()?.Replace("##", "").Trim().ToLower() == "key points")
            {
                dom.KeyPoints = ReadItemsList();
            }
            else _curLine--;
            dom.RemoveFormattingChars();
        }
        /// <summary>
        /// Every line starting with "## " opens a new section, titled with all '#' removed and
        /// trimmed, and the lines that follow go into it until the next heading. Lines before the
        /// first heading have no section and are dropped.
        /// </summary>
        private void DivideBodyToSections()
        {
            var dom = this.DOM.Body;
            string line = null;
            //read through all the content and store in sections
            ReviewDOM.Section curSection = null;
            do
            {
                line = GetNextLine();
                if (line == null) break;

                if (line.StartsWith("## "))
                {
                    string item = line.Replace("#", "").Trim();
                    // A section is stored only when the next heading closes it; the last one is
                    // stored after the loop.
                    if (curSection != null) dom.Sections.Add(curSection);
                    curSection = new ReviewDOM.Section(item);
                }
                else
                {
                    curSection?.Lines.Add(line);
                }
            } while (line != null);

            if (curSection != null) dom.Sections.Add(curSection);

            dom.RemoveEmptyEnds();
        }
        /// <summary>
        /// Division must come before ParseStudyReferenceIfExists, because that step calls SetLines
        /// and replaces the shared line buffer. The study reference section is removed before the
        /// loop, so it is not parsed as ordinary body items.
        /// </summary>
        private void ParseBody()
        {
            DivideBodyToSections();
            ParseStudyReferenceIfExists();
            foreach (var section in DOM.Body.Sections)
            {
                ParseBodySection(section);
            }
        }

        /// <summary>
        /// Classifies each line by its trimmed prefix into a typed item, then merges it into the
        /// previous item, attaches it as a video, or appends it. Content starts as the untrimmed
        /// line plus a newline.
        /// </summary>
        private void ParseBodySection(ReviewDOM.Section section)
        {
            foreach (var line in section.Lines)
            {
                var item = new ReviewDOM.Item { Type = ReviewDOM.Type.RawText, Content = line+Environment.NewLine }; //raw text
               
                var sLine = line.Trim();
                // A line wrapped in ** at both ends becomes BoldText, with every ** removed.
                if (sLine.StartsWith("**") && sLine.EndsWith("**"))
                {
                    item.Type = ReviewDOM.Type.BoldText;
                    item.Content = item.Content.Replace("**", "");
                }
                else if (sLine.StartsWith("* "))
                {
                    // Bullets stay RawText so they join the paragraph; only the first '*' becomes
                    // a bullet, e.g. "* Point" becomes "• Point".
                    item.Type = ReviewDOM.Type.RawText;  //bullet point
                    item.Content = ReplaceFirst(item.Content, "*", "•");
                }
                else if (sLine.StartsWith("![Factbox]("))
                {
                    item.Type = ReviewDOM.Type.Factobox;  
                    // Strips the prefix and the trailing ')' to leave the inner text, e.g.
                    // "![Factbox](text)" gives "text".
                    item.Content = item.Content.Replace("![Factbox](", "").Trim().TrimEnd(')');
                }
                else if (sLine.StartsWith("![Image]("))
                {
                    item.Type = ReviewDOM.Type.Image;  
                    item.Content = item.Content.Replace("![Image](", "").Trim().TrimEnd(')');
                }
                else if (sLine.StartsWith(">"))
                {
                    item.Type = ReviewDOM.Type.Quote; 
                    // Drops the first character, which is the '>' when the line is not indented,
                    // and removes bold markers.
                    item.Content = item.Content.Substring(1).Replace("**\"**", "").Replace("**", "").Trim();
                }
                else if (sLine.StartsWith("![<pq>]("))
                {
                    item.Type = ReviewDOM.Type.Quote;
                    item.Content = item.Content.Replace("![<pq>](", "").Trim().TrimEnd(')');
                }
                //Youtube video
                else if (sLine.StartsWith("![https://") || sLine.StartsWith("![http://"))
                {
                    // A line shaped like "![videoUrl](coverImage)" becomes a VideoItem carrying
                    // both parts.
                    item = new ReviewDOM.VideoItem();
                    item.Type = ReviewDOM.Type.YoutubeVideo;
                    ReadYoutubeLinks(sLine, item as ReviewDOM.VideoItem);
                }

                // Only RawText items go through inline formatting, which may return a
                // FormattedTextItem in place of the item.
                if (item.Type == ReviewDOM.Type.RawText)
                {
                    item = ProcessRawTextFormatting(item);
                }

                // Consecutive RawText items join into one paragraph through MergeRawText, so blank
                // lines after text are merged rather than dropped.
                var prevItem = section.Items.LastOrDefault();
                //combine to paragraph
                if (prevItem != null && prevItem.Type == ReviewDOM.Type.RawText && item.Type == ReviewDOM.Type.RawText)
                {
                    prevItem.MergeRawText(item);
                }
                else if (item.Type == ReviewDOM.Type.YoutubeVideo)
                {
                    AddYoutubeVideoItem(section, item as ReviewDOM.VideoItem);
                }
                else if (prevItem?.Type == ReviewDOM.Type.RawText || item.Type != ReviewDOM.Type.RawText || !String.IsNullOrWhiteSpace(item.Content))
                {
                    // Reached only when no merge happened: non-RawText items are always added,
                    // while a RawText item that starts a paragraph is added only if it is not
                    // blank, so leading blank lines disappear.
                    section.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Splits a line into runs: _text_ becomes underlined, **text** bold and *text* italic.
        /// Plain text gathers in remaining and goes to AddRaw before each formatted run, and a
        /// marker with no closing partner stays as literal text. Example: "a _b_ **c** d" gives raw
        /// "a ", underlined "b", raw " ", bold "c", then raw " d" with the newline.
        /// </summary>
        private ReviewDOM.Item ProcessRawTextFormatting(ReviewDOM.Item item)
        {
            if (String.IsNullOrWhiteSpace(item.Content)) return item;
            if (!item.Content.Contains("*") && !item.Content.Contains("_")) return item;

            var content = item.Content;
            var combined = new ReviewDOM.FormattedTextItem { };
            var remaining = "";
            for (var i = 0; i < content.Length; i++)
            {
                if (content[i] == '_')
                {
                    var endIndex = content.IndexOf('_', i + 1);
                    if (endIndex > 0)
                    {
                        remaining = combined.AddRaw(remaining);
                        var text = content.Substring(i + 1, endIndex - i - 1);
                        combined.AddUnderlined(text);
                        // Jumps to the closing '_'; the loop's i++ then moves past it.
                        i = endIndex;
                        continue;
                    }
                }

                if (content[i] == '*')
                {
                    // Double '*' is checked before single '*', so ** is not read as two italic
                    // markers.
                    if (i < content.Length - 1 && content[i + 1] == '*')
                    {
                        var endIndex2 = content.IndexOf("**", i + 2);
                        if (endIndex2 > 0)
                        {
                            remaining = combined.AddRaw(remaining);
                            var text = content.Substring(i + 2, endIndex2 - i - 2);
                            combined.AddBold(text);
                            // Lands on the second '*' of the closing pair, so i++ steps past it.
                            i = endIndex2 + 1;
                            continue;
                        }
                        // With no closing **, only the first '*' is kept here; the second is then
                        // handled as a possible italic marker on the next pass.
                        remaining += content[i];
                        continue;
                    }
                    var endIndex = content.IndexOf('*', i + 1);
                    if (endIndex > 0)
                    {
                        remaining = combined.AddRaw(remaining);
                        var text = content.Substring(i + 1, endIndex - i - 1);
                        combined.AddItalic(text);
                        i = endIndex;
                    }
                    else
                    {
                        remaining += content[i];
                    }
                }
                else
                {
                    remaining += content[i];
                }
            }
            // A leftover that is only a line break is appended to the last run instead of forming
            // its own raw run.
            if (remaining == "\r\n" || remaining == "\n" && combined.SubItems.Any())
            {
                combined.SubItems.Last().Content += remaining;
            }
            else if (!String.IsNullOrEmpty(remaining))
            {
                combined.AddRaw(remaining);
            }

            return combined;
        }

        /// <summary>
        /// Replaces only the first occurrence; text without the search string is returned as is.
        /// </summary>
        static string ReplaceFirst(string text, string search, string replace)
        {
            int index = text.IndexOf(search);
            if (index < 0)
                return text;
            return text.Substring(0, index) + replace + text.Substring(index + search.Length);
        }
        /// <summary>
        /// Splits at "](": the part before, minus "![", is the video URL, and the part after, minus
        /// the trailing ')', is the cover image. With no "](" only the URL is set.
        /// </summary>
        private void ReadYoutubeLinks(string line, ReviewDOM.VideoItem item)
        {
            var parts = line.Split(new string[] { "](" }, StringSplitOptions.None).ToList();
            if (parts.Count > 0)
            {
                item.VideoUrl = parts[0].Replace("![", "").Trim();
            }
            if (parts.Count > 1)
            {
                item.VideoImage = parts[1].Trim().TrimEnd(')');
            }
        }

        /// <summary>
        /// Adds the video after removing trailing whitespace-only RawText items. If the item before
        /// it is then BoldText or ItalicText, that item's content becomes the video title and the
        /// item is removed, so a bold line right above a video acts as its caption.
        /// </summary>
        private void AddYoutubeVideoItem(ReviewDOM.Section section, ReviewDOM.VideoItem videoItem)
        {
            if (section == null || videoItem == null) return;

            var prev = section.Items.LastOrDefault(); ;
            if (prev == null) { section.Items.Add(videoItem); return; }

            while (prev.Type == ReviewDOM.Type.RawText && String.IsNullOrWhiteSpace(prev.Content))
            {
                //remove split item
                section.Items.Remove(prev);
                prev = section.Items.LastOrDefault(); ;
                if (prev == null) { section.Items.Add(videoItem); return; }
            }
            if (prev.Type == ReviewDOM.Type.BoldText || prev.Type == ReviewDOM.Type.ItalicText)
            {
                videoItem.Title = prev.Content;
                section.Items.Remove(prev);
            }
            section.Items.Add(videoItem);

        }

        /// <summary>
        /// Takes the first section titled "Study reference" in any letter case out of the body and
        /// parses it into DOM.StudyReference.
        /// </summary>
        private void ParseStudyReferenceIfExists()
        {
            var dom = this.DOM.Body;
            var studyRefernce = dom.Sections.FirstOrDefault(s => s.Title.ToUpper() == "STUDY REFERENCE");
            if (studyRefernce != null)
            {
                dom.Sections.Remove(studyRefernce);
                ParseStudyReferenceSection(studyRefernce);
            }
        }

        /// <summary>
        /// When no link or image is found, the existing Reference or AuthorImage is kept.
        /// </summary>
        private void ParseStudyReferenceSection(ReviewDOM.Section srSection)
        {
            var dom = this.DOM.StudyReference;
            var lStudyReference = GetStudyReferenceLinkAndImage(srSection, out ReviewDOM.Item image);
            if (lStudyReference != null) dom.Reference = lStudyReference;
            if (image != null) dom.AuthorImage = image;
            dom.SupportingReferences = GetSupportingReference(srSection);
        }

        /// <summary>
        /// The first line that equals "SUPPORTING REFERENCE" in any case, or starts with "###",
        /// marks the list; the lines after it become the parser's buffer. The list must start on
        /// the very next line, because ReadItemsList stops at the first blank line. Without a
        /// marker line the result is an empty list.
        /// </summary>
        private List<string> GetSupportingReference(ReviewDOM.Section srSection)
        {

            var lines = srSection.Lines;
            var srTitle = lines.FirstOrDefault(s => s.ToUpper() == "SUPPORTING REFERENCE" || s.StartsWith("###"));
            if (srTitle == null) return new List<string>();

            var idx = lines.IndexOf(srTitle);
            var srLines = lines.Skip(idx + 1).ToList();
            SetLines(srLines);
            var items = ReadItemsList();
            return items;
        }
        /// <summary>
        /// Replaces the shared buffer and cursor; after this call, the lines given to Parse can no
        /// longer be read.
        /// </summary>
        private void SetLines(List<string> lines)
        {
            _curLine = 0;
            _lines = lines;
        }

        public string GetAuthorAvatarUrl() {
            // Null when any step of the chain is missing.
            return DOM?.StudyReference?.AuthorImage?.Content;
        }
        /// <summary>
        /// Expects raw text shaped as an optional "![Image](url)" followed by "[title](link)".
        /// Example: "![Image](a.png) [T](link)" gives an Image item with "a.png" and a link titled
        /// "T". Returns null when the remaining text does not start with '['.
        /// </summary>
        private ReviewDOM.LinkItem GetStudyReferenceLinkAndImage(ReviewDOM.Section srSection, out ReviewDOM.Item image)
        {
            image = null;
            string content = srSection.GetRawText();
            if (String.IsNullOrWhiteSpace(content)) return null;

            var content1 = content;
            if (content1.StartsWith("![Image]("))
            {
                // The image part runs up to the first ')' and is cut off before the link is read.
                var endIndex = content1.IndexOf(")");
                if (endIndex > 0)
                {
                    var imgLine = content1.Substring(0, endIndex + 1);
                    var imgUrl = imgLine.Replace("![Image](", "").Trim().Trim(')').Trim();
                    if (!String.IsNullOrWhiteSpace(imgUrl)) 
                        image = new ReviewDOM.Item() { Type = ReviewDOM.Type.Image, Content = imgUrl };
                    content1 = content1.Replace(imgLine, "").Trim();
                }
            }
            if (!content1.StartsWith("["))
                return null;

            var closeBracketIndex = content1.IndexOf(']');
            var regex = new System.Text.RegularExpressions.Regex(@"(?<Protocol>\w+):\/\/(?<Domain>[\w@][\w.:@]+)\/?[\w\.?=%&=\-@/$,]*");
            var match = regex.Match(content1);
            // closeBracketIndex is -1 when no ']' exists, making Substring throw.
            var title = content1.Substring(1, closeBracketIndex - 1).Trim();
            // The link URL is the first URL-like match anywhere in the remaining text, or empty
            // when there is none.
            var url = match.Success ? match.Value : "";
            return ReviewDOM.LinkItem.Create(title, url);
        }
        /// <summary>
        /// Reads consecutive list lines from the cursor. Lines starting with '*' have every '*'
        /// turned into a bullet and are trimmed, and lines starting with a digit are kept as is. A
        /// blank line or end of input ends the list and is consumed; any other line is put back for
        /// the caller.
        /// </summary>
        private List<string> ReadItemsList()
        {
            string line = null;
            var items = new List<string>();

            do
            {
                line = GetNextLine();
                if (String.IsNullOrWhiteSpace(line)) break;
                if (line.StartsWith("*"))
                {
                    //bullet
                    items.Add(line.Replace("*", "•").Trim());
                }
                else if (Char.IsDigit(line[0]))
                {
                    //number
                    items.Add(line);
                }
                else { _curLine--; break; }
            }
            while (line != null);
            return items;
        }
    }
}
