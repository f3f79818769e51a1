/*
 * Holds built-in seed content: a list of reviewed studies and a set of quiz questions grouped
 * under an issue label. Static field initializers build both the first time the class is touched.
 * Both collections are public static fields, so every caller shares and can change the same
 * instances. Quiz entries refer back to a study by repeating its full study title and author as
 * text, not by an object reference or an id. The two nested classes are plain data holders that
 * give these initializers their shape.
 */
using System.Collections.Generic;

namespace SolvaVan.DAL
{
    /// <summary>
    /// Static, so it cannot be instantiated; its fields are initialized in textual order on first
    /// use, and an exception from any initializer (such as a duplicate dictionary key) surfaces as
    /// a TypeInitializationException that keeps the type unusable for the rest of the process.
    /// </summary>
    public static class AppInitialData
    {
        /// <summary>
        /// Two reviews, both with Category "knee" and IssueId 27; that number matches the text of
        /// the "Issue 27" key in QuizQuestions, but nothing in code ties the int to that string.
        /// </summary>
        public static List<Review> Reviews = new List<Review>()
        {
            new Review()
            {
                // Title is a short heading, while StudyTitle carries the full study name that the
                // quiz entries repeat verbatim in ReviewTitle.
                Title = "Exercise for Patellofemoral Pain",
                StudyTitle = "Patellofemoral pain: One year results of a randomized trial comparing hip exercise, knee exercise, or free activity",
                ImagePath = "for_you1.png",
                Author = "Tom Reeves",
                Category = "knee",
                IssueId = 27
            },
            new Review()
            {
                Title = "Predicting Long-term Improvements in Pain + Function",
                StudyTitle = "Are within and/or between session improvements in pain and function prognostic of medium and long-term improvements in musculoskeletal problems? A systematic review",
                ImagePath = "for_you2.png",
                Author = "Dr Laura Fenwick",
                Category = "knee",
                IssueId = 27
            },
        };
        
        /// <summary>
        /// Keyed by free-form text rather than by Review.IssueId, so pairing IssueId 27 with its
        /// quiz means building the text "Issue 27"; the indexer throws KeyNotFoundException for any
        /// other key, which TryGetValue avoids. Each { key, list } pair calls Add, so repeating a
        /// key when adding another issue fails during type initialization.
        /// </summary>
        public static Dictionary<string, List<Quesion>> QuizQuestions = new Dictionary<string, List<Quesion>>()
        {
            {
                "Issue 27", new List<Quesion>()
                {
                    new Quesion()
                    {
                        // ReviewTitle and ReviewAuthor copy a review's StudyTitle and Author by
                        // value; the first two of the twelve questions match the two Reviews
                        // above, the other ten have no Review entry here, so a lookup from
                        // question to Review has to allow for no match.
                        ReviewTitle = "Patellofemoral pain: One year results of a randomized trial comparing hip exercise, knee exercise, or free activity",
                        ReviewAuthor = "Tom Reeves",
                        Question = "According to this study, which type of exercise is best for patellofemoral pain?",
                        Answers =
                        {
                            "Knee exercise",
                            "Hip exercise and knee exercise",
                            "Hip exercise, knee exercise and free activity show no difference"
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Are within and/or between session improvements in pain and function prognostic of medium and long-term improvements in musculoskeletal problems? A systematic review",
                        ReviewAuthor = "Dr Laura Fenwick",
                        Question = "True or False: Initial changes in pain predict long-term outcome",
                        Answers =
                        {
                            "True",
                            "False"
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Nonsteroidal anti-inflammatory drugs (NSAIDs) and their effect on musculoskeletal soft-tissue healing: a scoping review",
                        ReviewAuthor = "Mark Ellison",
                        Question = "True or False: Non-selective NSAIDs have less side-effects than selective NSAIDs.",
                        Answers =
                        {
                            "True",
                            "False"
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Arthroscopic rotator cuff repair: a systematic review of overlapping meta-analyses",
                        ReviewAuthor = "Paul Dawes",
                        Question = "Which of the following statements is correct according to this paper?",
                        Answers =
                        {
                            "Early post-operative mobilisation leads to improved functional outcomes compared to delayed post-operative mobilisation.",
                            "There is no difference in re-tear rates when PRP is added to the repair procedure.",
                            "Early post-operative mobilisation, PRP and double-row repairs do not lead to improved function outcomes compared to delayed mobilisation, no PRP and single-row repairs."
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Manual therapy and quality of life in people with headache: systematic review and meta-analysis of randomized controlled trials",
                        ReviewAuthor = "Priya Kapoor",
                        Question = "Which of the following is an example of a secondary headache?",
                        Answers =
                        {
                            "Tension-type headache",
                            "Cervicogenic headache",
                            "Migraine headache",
                            "All of the above"
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Quadriceps muscle activity during commonly used strength training exercises shortly after total knee arthroplasty: implications for home-based exercise selection",
                        ReviewAuthor = "Daniel Moretti",
                        Question = "True or False: Machine-based exercises appear to be superior to simpler forms of exercises using body weight and elastic bands for eliciting peak voluntary quadriceps muscle activity in the early post-operative phase following total knee arthroplasty.",
                        Answers =
                        {
                            "True",
                            "False"
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "What is usual care for low back pain? A systematic review of healthcare provided to patients with low back pain in family practice and emergency departments",
                        ReviewAuthor = "Dr Kevin Brandt",
                        Question = "True or False: This study demonstrates that primary care and ED physicians are effective at implementing the most up-to-date evidence-based management strategies for low back pain into usual patient care.",
                        Answers =
                        {
                            "True",
                            "False"
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Adverse childhood experiences in mothers with chronic pain and intergenerational impact on children",
                        ReviewAuthor = "Alex Morgan",
                        Question = "True or False: Children aged 8-12 years old can be impacted by their mother’s depressive tendencies.",
                        Answers =
                        {
                            "True",
                            "False"
                        }
                    },
                     new Quesion()
                    {
                        ReviewTitle = "Editorial – Nocebo effects and negative suggestions in daily clinical practice - forms, impact, and approaches to avoid them",
                        ReviewAuthor = "Chris Delano",
                        Question = "Which of the following scenarios is most likely to create a nocebo effect:",
                        Answers =
                        {
                            "A patient reports having a bad back and the therapist responds with assurance about the patient having issues with their back in the past and that they can work to improve it with treatment.",
                            "A therapist is reviewing a patient’s recent X-ray of their lumbar spine and notifies the patient that the patient has degenerative disc disease and that it has a high frequency in their age category and is not necessarily concerning.",
                            "While a therapist assesses a patient reporting shoulder pain, the therapist states the patient has a very unstable shoulder while going through passive range of motion assessment.",
                            "During an evaluation, a patient states that they always have knee pain and the therapist asks the patient if there are ever times when their knee doesn’t hurt."
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Knee sliced open by skate blade: a complete patellar tendon rupture in an elite long track speed skater",
                        ReviewAuthor = "Dr Ryan Holt",
                        Question = "True or False: During the rehabilitation of a tendon repair, or tendinopathy, patients should be instructed to avoid exercise that causes any pain.",
                        Answers =
                        {
                            "True",
                            "False"
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Diagnosis and treatment of sciatica – a clinical update",
                        ReviewAuthor = "Dr Helen Farrow",
                        Question = "True or False: Sciatica shows similar outcomes after non-pharmacological approaches (e.g. education and exercise) and surgery.",
                        Answers =
                        {
                            "True",
                            "False"
                        }
                    },
                    new Quesion()
                    {
                        ReviewTitle = "Long-term follow-up of exercise interventions aimed at preventing falls in older people living in the community: a systematic review and meta-analysis",
                        ReviewAuthor = "Sofia Lindqvist",
                        Question = "According to this paper, individuals that participated in an exercise intervention for longer than 12 months had ___% lower rates of falls.",
                        Answers =
                        {
                            "21%",
                            "33%",
                            "36%",
                            "None of the above; program length did not matter."
                        }
                    },
                }
            }
        };

        /// <summary>
        /// One quiz question: its prompt, the study it is about, and its answer options in listed
        /// order; it uses public fields where Review uses properties.
        /// </summary>
        public class Quesion
        {
            /// <summary>
            /// The prompt text; every prompt starting "True or False:" offers exactly the options
            /// "True" and "False", and one prompt holds a ___ blank that its percentage options
            /// fill.
            /// </summary>
            public string Question;
            /// <summary>
            /// Together with ReviewAuthor, the only tie in this data to a Review, matched against
            /// StudyTitle rather than Title.
            /// </summary>
            public string ReviewTitle;
            public string ReviewAuthor;
            /// <summary>
            /// Allocated here so the Answers = { ... } initializers above, which have no new, can
            /// call Add on it; they add to this list rather than replace it, and without this
            /// allocation they would throw NullReferenceException. Entries hold two to four
            /// options.
            /// </summary>
            public List<string> Answers = new List<string>();
        }

        /// <summary>
        /// Describes one reviewed study: headings, author, issue number, image file and topic
        /// category.
        /// </summary>
        public class Review
        {
            public string Title { get; set; }
            public string Author { get; set; }
            /// <summary>
            /// Only this string defaults to an empty string; Title, Author, ImagePath and Category
            /// stay null on a bare new Review() unless set.
            /// </summary>
            public string StudyTitle { get; set; } = "";
            /// <summary>
            /// Plain number such as 27, unlike the string keys of QuizQuestions.
            /// </summary>
            public int IssueId { get; set; }
            /// <summary>
            /// Bare file name such as for_you1.png, with no folder part.
            /// </summary>
            public string ImagePath { get; set; }
            /// <summary>
            /// Lowercase tag such as knee; ordinary string comparison against it is case-sensitive.
            /// </summary>
            public string Category { get; set; }
        }
    }
}
