using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Java.Util;
using talraRel.Helpers;
using Newtonsoft.Json;

namespace talraRel.Android
{
    public static class ServiceUtils
    {
        /// <summary>
        /// Must run at the start of every service start: from Android O a started background
        /// service has to call StartForeground quickly or the system stops it.
        /// </summary>
        public static async Task OnServiceStarting<T>(T serviceContext, int foregroundId, string foregroundTitle, string foregroundDescription) where T : Service
        {
            MainActivity.InitCalendar();

            if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
            {
                // when running on Android O with targeted O devices:
                // setforeground is needed to bump service priority
                // else App will crash when running on background so, we only
                // needed to call this during the service creation
                var notification = NotificationUtils.CreateNotification(
                    serviceContext,
                    foregroundTitle,
                    foregroundDescription,
                    new Intent(serviceContext, typeof(MainActivity)),
                    51,
                    null,
                    NotificationUtils.notificationDefaultChannel); serviceContext.StartForeground(foregroundId, notification);
            }

            // The helpers are set up after going to the foreground so the foreground call is not
            // held up by this await.
            await MainActivity.InitHelpers(serviceContext, false);
        }

        /// <summary>
        /// Removes the foreground notification from Android O on; on earlier versions it does
        /// nothing.
        /// </summary>
        public static void OnServiceEnding<T>(T serviceContext) where T : Service
        {
            if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
            {
                serviceContext.StopForeground(true);
            }
        }
    }
}
