/*
 * Builds a page where the user picks photos and a video and hands them back to a caller through
 * IAttachMediaCallback. The constructor sets up a photo question and a video question and shows
 * them with the survey question views, so the chosen media ends up in photoQuestion.images_list
 * and videoQuestion.answer. The ATTACH MEDIA button reads those two fields, passes them to the
 * callback and closes the modal. RestorePage rebuilds the navigation stack when the app comes
 * back: it resets to the root, pushes a MessagesPage, and opens this page modally with that
 * MessagesPage as its callback and the saved video path from Settings, which it then clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using talraRel.Helpers;
using System.Threading.Tasks;
using Survey.Helper;

namespace talraRel
{
	public class AttachFilesPage : CustomPage
	{

        protected override int GetRestorePriority()
        {
            return 2;
        }

        public static async Task RestorePage(PageData pageData)
        {
            // On iOS the current detail stack is popped to its root; on Android the detail is
            // replaced by a new NavigationPage around a HomePage. Either way, the MessagesPage is
            // pushed onto a stack that holds only the root.
            if (!App.IsAndroid)
            {
                await App.RootPage.Detail.Navigation.PopToRootAsync(App.ShouldAnimate);
            }
            else
            {
                //return everything to default
                if (App.RootPage != null)
                {
                    App.RootPage.Detail = new NavigationPage(new HomePage());
                }
            }

            // If RootPage, its detail or its navigation is null, nothing is pushed and the saved
            // video path stays in Settings.
            if (App.RootPage?.Detail?.Navigation != null)
            {

                var messagesPage = new MessagesPage();                

                await App.RootPage.Detail.Navigation.PushAsync(messagesPage, App.ShouldAnimate);

                // The MessagesPage is passed as the callback, so attached media goes to that page.
                // No photos are passed in; only the saved video path and the pageData bundle bring
                // back state.
                await App.RootPage.Detail.Navigation.PushModalAsync(new NavigationPage(new AttachFilesPage(true, messagesPage, null, talraRel.Helpers.Settings.AttachFilesVideoRestore, pageData))
                {
                    BarTextColor = UI.White,
                    BarBackgroundColor = UI.Highlight,
                    BackgroundColor = UI.White
                },
                    App.ShouldAnimate);

                // Cleared only after the modal has been pushed, so a later restore doesn't reopen
                // the same video.
                talraRel.Helpers.Settings.AttachFilesVideoRestore = null;
            }
        }

        Plugin.Toasts.IToastNotificator notificator = DependencyService.Get<Plugin.Toasts.IToastNotificator>();

      /// <summary>
      /// With the defaults the page is modal, has no callback and starts with no media.
      /// </summary>
      public AttachFilesPage(bool isModal = true, IAttachMediaCallback callback = null, List<string> previousPhotos = null, string previousVideo = null, PageData restoreBundle = null)
        {
			Title = "Attach Media Files";

            if (isModal)
			{
				// Only modal pages get a Cancel item. It pops the modal if the page still has a
				// parent, and any exception from the pop is logged as a warning instead of being
				// rethrown.
				ToolbarItems.Add(new ToolbarItem("Cancel", "", async () =>
				{
                        try
                        {
                            if (Parent != null)
                                await Navigation.PopModalAsync(App.ShouldAnimate);
                        } catch (Exception ex){
                            TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                        }
				}));
			}

            var photoQuestion = new QuestionModel();
            photoQuestion.photo_quality = "standard";
            photoQuestion.response_type = "photo";
            photoQuestion.text = "Photos to Upload";
            photoQuestion._id = "upload_photos_id";
            photoQuestion.key = "upload_photos_key";
            photoQuestion.choices = new ChoiceModel[]{};
            // Any earlier photos preload the photo question, so reopening the page shows what was
            // already chosen.
            photoQuestion.images_list = previousPhotos.AsNotNull().ToArray();
            var question1 = new QuestionTitleView(photoQuestion, 1);
      
			// The restore bundle goes only to the photo view. The video is restored solely through
			// videoQuestion.answer.
			var questionView1 = new _Question_photo(photoQuestion, this, null, restoreBundle);
			question1.question_view = questionView1;
         
            var videoQuestion = new QuestionModel();
            videoQuestion.response_type = "video";
            videoQuestion.text = "Video to Upload";
            videoQuestion._id = "upload_videos_id";
            videoQuestion.key = "upload_videos_key";
            videoQuestion.choices = new ChoiceModel[] { };
            // A previous video path preloads the answer, which also counts toward the isAnswered
            // check at the finish button.
            videoQuestion.answer = previousVideo;

            var question2 = new QuestionTitleView(videoQuestion, 2, true);

            var questionView2 = new _Question_video(videoQuestion, this);
            question2.question_view = questionView2;

            var textQuestion = new QuestionModel();
            textQuestion.key = "upload_files_comments_key";
            textQuestion._id = "upload_files_comments_id";
            textQuestion.response_type = "open_ended_text";
            textQuestion.text = "Comments";
            textQuestion.hint = "Any extra information about the files being uploaded (such as Project, Store, etc)";
            textQuestion.choices = new ChoiceModel[] { };

            var label1 = new CustomLabel(UI.Styles.LabelBoldMedium)
            {
                Text = "You can attach media files to upload with your message here. When you are done taking/selecting media, just tap the 'Attach Media' button at the bottom of the page to attach to your message and return to the previous page.",
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };

            var labelContainer = new ContentView()
            {
            	Padding = new Thickness(5),
                Content = label1
            };

            var finishButton = new CustomButton()
            {
                Text = "ATTACH MEDIA",
                Command = new Command(async () =>
                {
                    // If neither question is answered, a 5-second warning toast appears and the
                    // page stays open.
                    if (!photoQuestion.isAnswered && !videoQuestion.isAnswered)
                    {
                        notificator.Notify(Plugin.Toasts.ToastNotificationType.Warning, "No Files Attached", "Please Attach Files to Continue or Tap Cancel to Cancel.", TimeSpan.FromSeconds(5));
                        return;
                    }

                    // Without a callback the button only runs the check above and never closes the
                    // page.
                    if (callback != null)
					{
                        // The photos are copied into a new list, so a null images_list reaches the
                        // callback as an empty list.
                        var photos = new System.Collections.Generic.List<string>();
                        if (photoQuestion.images_list != null)
                        {
                            photos.AddRange(photoQuestion.images_list);
                        }

                        // "" is the fallback for the video path, so the callback can receive an
                        // empty string when only photos were attached.
                        callback.OnAttachMedia(photos, Utilities.OnNull(videoQuestion.answer, ""));
                        try
                        {
                            if (Parent != null)
                                await Navigation.PopModalAsync(App.ShouldAnimate);
                        }
                        catch (Exception ex)
                        {
                            TrackingHelper.TrackHandledException(ex, TrackingHelper.ExceptionSeverity.WARNING);
                        }
					}
                })
            };

			var scrollView = new ScrollView();

			var stacklayout1 = new StackLayout()
			{
				Padding = new Thickness(0),
				

				Children =
				{
					labelContainer,
					question1,
					questionView1,
					question2,
					questionView2,
                    finishButton
				}
			};

			scrollView.Content = stacklayout1;

			Content = scrollView;

		}
	}
}
