/*
 * In-memory model of a parsed review: a header, a body of titled sections and a study reference
 * block, each created empty so callers can fill them without null checks. Sections keep both raw
 * text lines and typed Items; Item subclasses add formatted runs, links and videos, told apart by
 * the Type value they set. Cleanup helpers strip markdown markers from header fields and trim
 * trailing blank lines from each section.
 */
using System;
using System.Collections.Generic;

namespace ReviewRenderer
{
    public class ReviewDOM
    {
        public _Header Header
        {
            get;
            set;
        } = new _Header();

        public _Body Body
        {
            get;
            set;
        } = new _Body();

        public _StudyReference StudyReference
        {
            get;
            set;
        } = new _StudyReference();

        public class _Header
        {
            public string Image
            {
                get;
                set;
            }
            public string Title
            {
                get;
                set;
            }
            public string Author
            {
                get;
                set;
            }

            public void RemoveFormattingChars()
            {
                // Null fields become empty strings. Examples: Image "![Image](pic.png)" becomes
                // "pic.png", and Title "## Results " becomes "Results"; Replace removes every ")"
                // and "*" in the value, not only the outer ones.
                Image = Image?.Replace("![Image](", "")?.Replace(")", "") ?? "";
                Title = Title?.Replace("#", "")?.Trim() ?? "";
                Author = Author?.Replace("*", "") ?? "";
            }

            /// <summary>
            /// Starts as an empty list, unlike the string fields, which stay null until set.
            /// </summary>
            public List<string> KeyPoints
            {
                get;
                set;
            } = new List<string>();
        }

        public class Section
        {
            public string Title
            {
                get;
                set;
            }

            public List<string> Lines
            {
                get;
                set;
            } = new List<string>();

            public List<Item> Items
            {
                get;
                set;
            } = new List<Item>();

            public Section()
            {
            }

            public Section(string title)
            {
                Title = title;
            }

            /// <summary>
            /// Joins the lines with the platform newline; an empty Lines list gives an empty
            /// string.
            /// </summary>
            public string GetRawText()
            {
                return string.Join(Environment.NewLine, Lines);
            }
        }

        public class _Body
        {
            /// <summary>
            /// For each section, walks backwards from the last line counting null or
            /// whitespace-only lines, then removes them in one RemoveRange. Example: Lines [a, "",
            /// " "] ends with i = 0 and count = 2, so RemoveRange(1, 2) leaves [a]; an all-blank
            /// section ends with i = -1 and is emptied, and blank lines between text are kept.
            /// </summary>
            public void RemoveEmptyEnds()
            {
                foreach (var s in Sections)
                {
                    int i = s.Lines.Count - 1;
                    int count = 0;
                    while (i >= 0 && string.IsNullOrWhiteSpace(s.Lines[i]))
                    {
                        count++;
                        i--;
                    }
                    if (count > 0)
                    {
                        s.Lines.RemoveRange(i + 1, count);
                    }
                }
            }

            public List<Section> Sections
            {
                get;
                set;
            } = new List<Section>();
        }

        /// <summary>
        /// The kind of an Item; subclasses set theirs on construction, while a plain new Item
        /// defaults to RawText, the first value.
        /// </summary>
        public enum Type
        {
            RawText,
            BoldText,
            ItalicText,
            FormattedText,
            UnderlinedText,
            Factobox,
            Quote,
            YoutubeVideo,
            Image,
            Link,
        }

        public class Item
        {
            public Type Type
            {
                get;
                set;
            }
            public string Content
            {
                get;
                set;
            }

            /// <summary>
            /// Appends the other item's content with no separator, ignoring its Type and leaving it
            /// unchanged; null content on either side concatenates as empty.
            /// </summary>
            internal void MergeRawText(Item item)
            {
                Content += item.Content;
            }
        }

        public class FormattedTextItem : Item
        {
            /// <summary>
            /// The runs of a formatted paragraph, kept in the order they were added.
            /// </summary>
            public List<Item> SubItems
            {
                get;
                set;
            } = new List<Item>();

            public FormattedTextItem()
            {
                Type = Type.FormattedText;
            }

            public void AddItem(string text, Type type)
            {
                // Null or empty text is skipped, so no empty runs are stored.
                if (string.IsNullOrEmpty(text)) return;
                SubItems.Add(new Item { Type = type, Content = text });
            }

            public void AddUnderlined(string text) => AddItem(text, Type.UnderlinedText);
            public void AddBold(string text) => AddItem(text, Type.BoldText);
            public void AddItalic(string text) => AddItem(text, Type.ItalicText);
            /// <summary>
            /// Returns an empty string, so an expression like buffer = item.AddRaw(buffer) both
            /// stores the buffered text and clears the buffer.
            /// </summary>
            public string AddRaw(string text) { AddItem(text, Type.RawText); return ""; }
        }

        public class LinkItem : Item
        {
            public string Url
            {
                get;
                set;
            }

            public static LinkItem Create(string text, string url)
            {
                return new LinkItem { Type = Type.Link, Content = text, Url = url };
            }

            /// <summary>
            /// Unlike Create, this returns a plain Item with Type.Link and no Url.
            /// </summary>
            public static Item Link(string content) => new Item { Type = Type.Link, Content = content };
        }

        public class VideoItem : Item
        {
            public string Title
            {
                get;
                set;
            } = "";

            /// <summary>
            /// Alias for Content, so the video's image is what generic Item code sees as the
            /// content.
            /// </summary>
            public string VideoImage
            {
                get { return Content; }
                set { Content = value; }
            }

            public string VideoUrl
            {
                get;
                set;
            }

            public static VideoItem Create(string videoImage, string videoUrl)
            {
                return new VideoItem { Type = Type.YoutubeVideo, Content = videoImage, VideoUrl = videoUrl };
            }
        }

        public class _StudyReference
        {
            public Item AuthorImage
            {
                get;
                set;
            }

            /// <summary>
            /// Starts as an empty LinkItem whose Type is the default RawText, because only Create
            /// sets Type.Link; AuthorImage, by contrast, starts null.
            /// </summary>
            public LinkItem Reference
            {
                get;
                set;
            } = new LinkItem();

            public List<string> SupportingReferences
            {
                get;
                set;
            } = new List<string>();
        }
    }
}
