/*
 * Holds sample values and commands for review UI elements (key points, factbox, quote, video,
 * image, study reference, mark-as-read), plus static hooks the host app assigns. The tap commands
 * run static handlers that expect this view model as their command parameter and ignore any other
 * object; failures inside them go to LogError. The mark-as-read control needs
 * InitMarkAsReadControl before use, which wires it to the GetMarAsReadImage and OnMarkAsReadTapped
 * hooks.
 */
using ReviewRenderer.Controls;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ReviewRenderer
{
    public class UIFactoryViewModel : ViewModelBase_RR
    {
        public List<string> KeyPoints { get; set; } = new List<string>() {
            "1.    The vertical drop jump is a screening test used to assess an athlete's risk of anterior cruciate ligament injury.",
            "2.    Coaches' and sports medicine professionals' overall ability to predict risk of ACL injury from video of female soccer and handball players' vertical drop jumps was about the same as a coin flip. Physical therapists were no better than any other profession.",
            "3.    Despite poor predictive ability, the raters expressed 'moderate to high' confidence in their ratings, showing we are often more confident than we are competent in our visual assessment, at least for vertical drop jumps."
        };

        public string FactBoxText { get; set; } = "Previous studies have shown mixed results when it comes to the vertical drop jump's validity for ACL injury prediction.";

        public string QuoteText { get; set; } = "Due to the multifactorial nature of injury, it's becoming better understood that one test will probably never be able to predict injury.";

        public string VideoTitle { get; set; } = "VERTICAL DROP JUMP TEST";
        public string VideoCoverImage { get; set; } = "youtube_cover.png";
        /// <summary>
        /// Replaceable label factory: an id of 0 takes the next value of
        /// RendererEngine.Instance.CurrentLabelId, incremented before use, so a counter at 4 gives
        /// 5. Any other id is used as given.
        /// </summary>
        public static System.Func<int,Label> CreateSelectableLabel { get; set; } = new Func<int,Label>((id)=>   {
            return new TestSelectableLabel
            {
                TextColor = Color.Black,
                LabelId = id == 0 ? ++RendererEngine.Instance.CurrentLabelId : id
            };
        });
        /// <summary>
        /// Reads CreateSelectableLabel on each call, so a replaced factory is picked up and each
        /// label gets a new id.
        /// </summary>
        public static Func<Label> CreateSelectableLabelWithId { get => () => CreateSelectableLabel(0); }
        
        public string VideoUrl { get; set; } = "https://www.youtube.com/watch?v=F8VD5flS2Co";

        /// <summary>
        /// The command parameter must be this view model; its VideoUrl is opened in the browser.
        /// </summary>
        public ICommand VideoTapped { get; set; } = new Command((s) => OnVideoTapped(s));

        public string UnderlinedText { get; set; } = "";

        public FormattedString FormattedText { get; set; } = new FormattedString();
        /// <summary>
        /// Read-only alias of ImagePath.
        /// </summary>
        public string Image { get => ImagePath; }
        public ICommand ImageTapped { get; set; } = new Command((s) => OnImageTapped(s));

        public string ImagePath { get; set; } = "review12_table1.png";

        public Command StudyRefLinkTapped { get; set; } = new Command((s) => OnStudyRefLinkTapped(s));
        /// <summary>
        /// Ignores the command parameter and forwards to the static OnStudyRefAuthorTapped hook.
        /// </summary>
        public Command StudyRefAuthorTapped { get; set; } = new Command((s) => OnStudyRefAuthorTapped.Invoke());

        /// <summary>
        /// Defaults to a no-op, so handlers can log before the host assigns a logger.
        /// </summary>
        public static System.Action<string,Exception> LogError { get; set; } = new Action<string, Exception>((s,e)=> { });
        /// <summary>
        /// GetMarAsReadImage supplies the image at init; OnMarkAsReadTapped runs on each tap and
        /// returns the image to show afterwards.
        /// </summary>
        public static System.Func<string> GetMarAsReadImage { get; set; }
        public static System.Func<string> OnMarkAsReadTapped { get; set; }

        public static System.Action OnStudyRefAuthorTapped { get; set; }

        public string StudyRefLinkText { get; set; } = "Pfluegler G, Kasper J, Luedtke K (2020) The immediate effects of passive joint mobilisation on local muscle function. A systematic review of the literature. Musculoskeletal Science and Practice, 45,102-106.";
        public string StudyRefLinkUrl { get; set; } = "https://bjsm.bmj.com/content/54/3/154";
        public string StudyRefAuthor { get; set; } = "Jamie Calder";
        public string StudyRefAuthorImage { get; set; } = "author.png";

        public List<string> StudyReferenceItems { get; set; } = new List<string>() {
            "1.   Mintken, P.E., Rodeghero, J., Cleland, J.A., 2018. Manual Therapists–Have You Lost that Loving Feeling?! The Journal of Manual &amp; Manipulative Therapy.",
            "2.   Jull, G., Moore, A., 2012. Hands on, hands off? The swings in musculoskeletal physiotherapy practice. Man. Ther. 17 (3), 199.",
            "3.   Lascurain-Aguirreben~a, I., Newham, D., Critchley, D.J., 2016. Mechanism of action of spinal mobilizations: a systematic review. Spine 41 (2), 159–172."
        };


        public UIFactoryViewModel()
        {
        }

        private string _markAsReadImage = "mark_as_read.png";
        /// <summary>
        /// Unlike the other properties, it is set through the base class's SetProperty.
        /// </summary>
        public string MarkAsReadImage { 
            get => _markAsReadImage;
            set { SetProperty(ref _markAsReadImage, value); } 
        }
        /// <summary>
        /// Stays null until InitMarkAsReadControl runs.
        /// </summary>
        public Command MarkAsReadTapped { get; set; }
        

        /// <summary>
        /// Creates the tap command and sets the initial image from the hooks. When a hook is
        /// unassigned, the image becomes null instead of keeping the default. Exceptions thrown
        /// during setup, including from GetMarAsReadImage, are logged.
        /// </summary>
        public void InitMarkAsReadControl()
        {
            try
            {
                this.MarkAsReadTapped = new Command((s) =>
                {
                    this.MarkAsReadImage = OnMarkAsReadTapped?.Invoke();
                });
                MarkAsReadImage = GetMarAsReadImage?.Invoke();
            }
            catch (Exception e) {
                LogError?.Invoke("Unable to init MarkAsReadControl", e);
            }
        }
        /// <summary>
        /// The await sits inside the try, so a failed browser launch in this async void handler is
        /// logged.
        /// </summary>
        private async static void OnStudyRefLinkTapped(object param)
        {
            try
            {
                if (param is UIFactoryViewModel item)
                {
                    await Browser.OpenAsync(item.StudyRefLinkUrl);
                }
            }
            catch (Exception e) {
                LogError("Unable to open study reference link", e);
            }
        }
        public async static void OnVideoTapped(object param)
        {
            try
            {
                if (param is UIFactoryViewModel item)
                {
                    await Browser.OpenAsync(item.VideoUrl);
                }
            }
            catch (Exception e) {
                LogError("Unable to open video", e);
            }
        }
        private async static void OnImageTapped(object param)
        {
            try
            {
                if (param is UIFactoryViewModel item) 
                {
                    // Awaits the popup inside the try, so its failures are logged too.
                    await ViewImagePopup.Show(item.ImagePath);
                }
            }
            catch (Exception e)
            {
                LogError("Unable to open image", e);
            }
        }
    }
}
