/*
 * Serves as the app's master-detail shell: a menu page shown as a popover master, with a detail
 * NavigationPage that starts on the home tab saved last time. Each time the page appears, it makes
 * sure a user is logged in, trying a stored device token first and otherwise showing the login
 * modal, or else shows the update notes once per notes value. Static, one-time handlers react to
 * finished survey responses with a nearby-jobs prompt and a toast. DoLogout first blocks on
 * pending uploads, then resets the global App state, blanks the stored credentials, deletes local
 * files and reopens the login modal.
 */
using Newtonsoft.Json;
using ModernHttpClient;
using PCLStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Diagnostics.CodeAnalysis;
using Survey.Helper;

namespace talraRel
{
    public class RootPage : MasterDetailPage
    {
        /// <summary>
        /// The toast service is fetched from DependencyService when the page is constructed and is
        /// used only by ShowResponseCompletedToast.
        /// </summary>
        private Plugin.Toasts.IToastNotificator notificator = Xamarin.Forms.DependencyService.Get<Plugin.Toasts.IToastNotificator>(DependencyFetchTarget.GlobalInstance);
        /// <summary>
        /// These are static so the response-completed events get one handler each for the whole
        /// process. The handler keeps the RootPage instance that first created it.
        /// </summary>
        private static ResponsePage.ResponseDelegate OnCompletedResponseDelegate;
        private static ResponsePage_Linear.ResponseDelegate OnCompletedLinearResponseDelegate;

        public RootPage()
        {
            BackgroundColor = UI.White;
            var masterPage = new MenuPage(this);
            this.Master = masterPage;
            // Popover mode makes the menu slide over the detail page instead of sitting beside it.
            this.MasterBehavior = MasterBehavior.Popover;

            var homePage = new HomePage();
            // Restores the home tab chosen last time before the page becomes the detail.
            homePage.queueTab = Helpers.Settings.LastHomePageTab;
            NavigateToPage(homePage);

            // Appearing can fire many times, so this check runs again whenever the root page comes
            // back into view.
            Appearing += async (object sender, EventArgs e) =>
            {
                bool loggedIn = App.User != null && App.User.IsLoggedIn();
                // A token login is tried only while none has succeeded before. A failure stores
                // false, so the next appearance tries again.
                if (!loggedIn && !Helpers.Settings.SuccessfulTokenLogin)
                {
                    loggedIn = await AttemptTokenLogin();
                    Helpers.Settings.SuccessfulTokenLogin = loggedIn;
                }

                // These values are captured before any push so the exception reports below can
                // describe the navigation state.
                bool userNull = App.User == null;
                bool navigationNull = Navigation == null;
                int navigationItems = Navigation != null && Navigation.NavigationStack.HasItems() ? Navigation.NavigationStack.Count : 0;

                if (!loggedIn)
                {
                    try
                    {
                        await Navigation.PushModalAsync(new NavigationPage(new LoginPage()) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
                    }
                    catch (Exception ex)
                    {
                        TrackingHelper.TrackHandledException(ex, new Dictionary<string, string>() { { "user_is_null", userNull.ToString() }, { "navigation_is_null", navigationNull.ToString() }, { "navigation_count", navigationItems.ToString() } }, TrackingHelper.ExceptionSeverity.WARNING);
                    }
                }
                else if (Helpers.Settings.LastVersionMessageShown != App.MOST_RECENT_UPDATE_NOTES)
                {
                    // An empty first version becomes "dummy", which never equals App.Version. A
                    // first run without a stored version therefore still sees the notes, while a
                    // user whose stored first version matches the running one skips them.
                    if (string.IsNullOrEmpty(Helpers.Settings.FirstLoggedInVersion))
                    {
                        Helpers.Settings.FirstLoggedInVersion = "dummy";
                    }
                    if (Helpers.Settings.FirstLoggedInVersion != App.Version)
                    {
                        try
                        {
                            await Navigation.PushModalAsync(new NavigationPage(new UpdateNotesPage()) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
                            // The marker is saved only after the push succeeds, so a failed push
                            // is retried on the next appearance.
                            Helpers.Settings.LastVersionMessageShown = App.MOST_RECENT_UPDATE_NOTES;
                        }
                        catch (Exception ex)
                        {
                            TrackingHelper.TrackHandledException(ex, new Dictionary<string, string>() { { "user_is_null", userNull.ToString() }, { "navigation_is_null", navigationNull.ToString() }, { "navigation_count", navigationItems.ToString() } }, TrackingHelper.ExceptionSeverity.WARNING);
                        }
                    }
                }
            };

            if (OnCompletedResponseDelegate == null)
            {
                // When the setting is on and surveys are loaded, this asks about other jobs at the
                // finished response's place. "Show" pushes that place's detail page onto the
                // current detail stack. The completion toast follows in every case.
                OnCompletedResponseDelegate = async (SurveyModel response) =>
                {
                    if (Helpers.Settings.ShowSameStoreNoticeAtCompleteResponse && App.Surveys != null)
                    {
                        if (response?.place != null && SurveyListModel.NearbyJobsAvailable(response.place))
                        {
                            var viewedResults = await DisplayAlert("Claim", "There are a few other visits you can do in the area.", "Show", "No Thanks");
                            TrackingHelper.TrackEvent("Same Store Available Message Shown", new Dictionary<string, string>() { { "shown_at", "response_complete" }, { "viewed_projects", viewedResults.ToString() } });
                            TrackingHelper.TrackEvent("NearbyMessage", "ResponseComplete", viewedResults.ToString());
                            if (viewedResults)
                            {
                                await Detail.Navigation.PushAsync(new PlaceDetailPage(response.place, null, null, null, true));
                            }
                        }
                    }
                    await ShowResponseCompletedToast();
                };
                ResponsePage.OnResponseCompletedEvent += OnCompletedResponseDelegate;
            }

            if (OnCompletedLinearResponseDelegate == null)
            {
                // Linear responses get only the toast, with no nearby-jobs prompt.
                OnCompletedLinearResponseDelegate = async (SurveyModel response) =>
                {
                    await ShowResponseCompletedToast();
                };
                ResponsePage_Linear.OnResponseCompletedEvent += OnCompletedLinearResponseDelegate;
            }

            // Unlike the two handlers above, this subscription is not guarded, so each RootPage
            // construction adds another handler.
            SurveyListModel.OnSurveysSyncedEvent += (updates, checkUpdates) =>
            {
                // The handler may show UI, so it runs on the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // A null update check is reported only in beta builds and is otherwise
                    // ignored.
                    if (checkUpdates == null)
                    {
                        if (App.IS_BETA)
                        {
                            TrackingHelper.TrackHandledException(new ArgumentException("OnSurveysSyncedEvent passed in null check updates."), TrackingHelper.ExceptionSeverity.WARNING);
                        }
                        return;
                    }
                    if (checkUpdates.HasNotice())
                    {
                        await checkUpdates.ShowNotice(this);
                    }
                });
            };
        }

        /// <summary>
        /// Reads a stored user id and token from platform preferences and asks the API for a token
        /// login. The result is true only when the returned user reports being logged in. Missing
        /// device info, or a blank id or token, gives false without any network call.
        /// </summary>
        private async Task<bool> AttemptTokenLogin()
        {
            var deviceInfo = App.DeviceInfo ?? Xamarin.Forms.DependencyService.Get<IDeviceInfoHelper>(DependencyFetchTarget.GlobalInstance);
            if (deviceInfo != null)
            {
                string userId = "";
                string token = "";
                // The preference keys differ by platform: "user_id"/"token" on Android,
                // "userid"/"authentication" elsewhere.
                if (App.IsAndroid)
                {
                    userId = deviceInfo.GetSharedPreferenceValue("user_id");
                    token = deviceInfo.GetSharedPreferenceValue("token");
                }
                else
                {
                    userId = deviceInfo.GetSharedPreferenceValue("userid");
                    token = deviceInfo.GetSharedPreferenceValue("authentication");
                }
                if (!string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(token))
                {
                    var user = await API.RequestTokenLogin(userId, token);
                    TrackingHelper.TrackEvent("token_login", new Dictionary<string, string>() { { "user_id", userId }, { "success", user.IsLoggedIn().ToString() } });
                    return user.IsLoggedIn();
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the whole detail stack with a new styled NavigationPage rooted at the
        /// destination; earlier detail pages are dropped.
        /// </summary>
        public void NavigateToPage(Page destination)
        {
            Detail = new NavigationPage(destination) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White };
        }

        //Returns whether to cancel the logout
        public async Task<bool> DoLogout()
        {
            //Make sure we have the responses before checking for active responses.
            //Because if it isn't loaded, status will be unverified (but loading in background)
            //and active responses will show as empty.
            if (App.Responses == null)
            {
                App.Responses = await Model.Load<ResponseListModel>(true);
            }
            if (App.Responses != null && App.Responses.active_responses.HasItems())
            {
                //Cancel the logout if there are pending uploads.
                bool hasPendingUploads = App.Responses.active_responses.Any(x => (!x.is_revision || x.last_answered_at > x.restore_date) && (!x.media_uploaded || !x.data_uploaded));
                if (hasPendingUploads)
                {
                    // The alert's choice is returned as is: true for "Upload Now", false for
                    // "Cancel"; the logout stops here either way.
                    return await DisplayAlert("Pending Uploads", "You have pending projects that must be uploaded before you can logout.", "Upload Now", "Cancel");
                }
            }

            bool prompt = await Compare.DisplayAlert(this, "Logout?", "Are you sure you want to logout?", "Yes", "No", false, false, null);
            if (prompt == true)
            {
                Log.Write(String.Format("RootPage.DoLogout()-> Logging Out"));
                TrackingHelper.TrackEvent("Logout", "Logging Out", null);
                // The global session state is replaced with empty models, so other pages see a
                // logged-out user.
                App.Api.Token = "";
                App.ProfileImageString = "userplaceholder.png";
                App.User = new UserModel();
                App.Surveys = new SurveyListModel();
                App.Responses = new ResponseListModel();
                Log.Write(String.Format("RootPage.DoLogout()-> Responses modified from Logout, remaining responses: {0}", App.Responses.responses.Count));
                App.CalendarLookup = new CalendarEventLookupModel();
                App.DeviceInfo = App.DeviceInfo ?? Xamarin.Forms.DependencyService.Get<IDeviceInfoHelper>(DependencyFetchTarget.GlobalInstance);
                // Overwriting the stored credentials with empty strings makes a later
                // AttemptTokenLogin find blank values and return false.
                var credentials = new Dictionary<string, string>
                {
                    { "user_id", "" },
                    { "token", "" },
                };
                App.DeviceInfo?.StoreCredentials(credentials);
                // Any error while clearing files is swallowed by the outer catch, so the logout
                // still resets the detail page and shows the login modal.
                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    IFolder rootFolder = FileSystem.Current.LocalStorage;
                    if (rootFolder != null)
                    {
                        IList<IFile> rootFilesList = await rootFolder.GetFilesAsync();
                        if (rootFilesList != null)
                        {
                            // Root files pass through S3Utilities.SafeFilter before deletion. Each
                            // failed delete is tracked on its own and the loop carries on.
                            foreach (IFile file in S3Utilities.SafeFilter(rootFilesList))
                            {
                                try
                                {
                                    await file.DeleteAsync();
                                }
                                catch (Exception ex)
                                {
                                    TrackingHelper.TrackHandledException(new Exception("Failed deleting file", ex), new Dictionary<string, string>() { { "call", "logout" }, { "file", file?.Name } }, TrackingHelper.ExceptionSeverity.WARNING);
                                }
                            }
                        }
                    }
                    IFolder mediaFolder = await rootFolder.GetFolderAsync("MediaFolder");

                    if (mediaFolder != null)
                    {
                        IList<IFile> rootFilesList = await mediaFolder.GetFilesAsync();
                        if (rootFilesList != null)
                        {
                            // Every file in MediaFolder is deleted without filtering, and then the
                            // folder itself is deleted.
                            foreach (IFile file in rootFilesList)
                            {
                                try
                                {
                                    await file.DeleteAsync();
                                }
                                catch (Exception ex)
                                {
                                    TrackingHelper.TrackHandledException(new Exception("Failed deleting file", ex), new Dictionary<string, string>() { { "call", "logout_html" }, { "file", file?.Name } }, TrackingHelper.ExceptionSeverity.WARNING);
  
                                }
                            }
                        }

                        try
                        {
                            await mediaFolder.DeleteAsync();
                        }
                        catch (Exception ex)
                        {
                            TrackingHelper.TrackHandledException(new Exception("Failed deleting folder", ex), new Dictionary<string, string>() { { "call", "logout" }, { "folder", mediaFolder?.Name } }, TrackingHelper.ExceptionSeverity.WARNING);
                        }
                    }
#pragma warning restore CS0618 // Type or member is obsolete
                }
                catch
                {
                }
                // The detail page is reset to a fresh home page before the login modal, so the
                // next user does not inherit the old navigation stack.
                Detail = new NavigationPage(new HomePage()) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White };
                await Navigation.PushModalAsync(new NavigationPage(new LoginPage()) { BarTextColor = UI.White, BarBackgroundColor = UI.Highlight, BackgroundColor = UI.White }, App.ShouldAnimate);
            }
            // Reached after a completed logout or a declined prompt; both return false.
            return false;
        }

        private async System.Threading.Tasks.Task ShowResponseCompletedToast()
        {
            // The toast shows for three seconds. The result is true only when the user taps it.
            var clicked = await notificator.Notify(Plugin.Toasts.ToastNotificationType.Success, "Assignment Completed!", "Tap here to upload this assignment now", TimeSpan.FromSeconds(3));
            if (clicked)
            {
                // This goes through App.RootPage rather than this instance and uses an unstyled
                // NavigationPage for the upload page.
                App.RootPage.Detail = new NavigationPage(new UploadPage());
            }
        }

        private async Task ShowRemovedNotice(List<SurveySummaryModel> removedSummaries)
        {
            // One summary gives "project", any other count gives "projects". The titles are listed
            // one per line in the alert body.
            string pluralize = removedSummaries.Count == 1 ? "" : "s";
            string message = string.Join("\n", removedSummaries.Select(x => x.title).ToList());
            await Compare.DisplayAlert(this, $"You have been unassigned from the following project{pluralize}:", message, "Okay", true);
        }
    }
}
