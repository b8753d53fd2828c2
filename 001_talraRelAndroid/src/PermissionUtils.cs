/*
 * Checks and requests Android runtime permissions. The Has* methods compare counts from
 * GetGrantedPermissions, which treats every permission as granted below API 23 and none as granted
 * when the context is null. RequestPermissions answers the callback at once when there is nothing
 * to ask. Otherwise it stores the callback in MainActivity.PERMISSION_CALLBACK and opens the
 * system dialog with REQUEST_PERMISSION_ACCESS, leaving the stored callback to be completed by the
 * permission result. Only one request waits at a time, because a new one first completes the
 * earlier callback with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android;
using Android.Content;
using Android.Gms.Maps;
using Android.Graphics;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Provider;
using Android.Media;
using AndroidApp = Android.App.Application;

using Survey;
using Survey.Helper;
using Xamarin.Forms;

using Android.Content.Res;
using Android.Views.InputMethods;
using Android.Graphics.Drawables;
using Xamarin.Forms.Maps;

namespace talraRel.Android
{
    public static class PermissionUtils
    {
        /// <summary>
        /// Checked by HasAllRequiredPermissions and GetNeededRequiredPermissions; normal
        /// permissions such as Internet are granted at install, so they report as granted on API
        /// 23+.
        /// </summary>
        public static string[] REQUIRED_PERMISSIONS = {
            Manifest.Permission.AccessFineLocation,
            Manifest.Permission.AccessLocationExtraCommands,
            Manifest.Permission.AccessNetworkState,
            Manifest.Permission.AccessWifiState,
            Manifest.Permission.Camera,
            Manifest.Permission.Internet,
            Manifest.Permission.RecordAudio,
            Manifest.Permission.ReadExternalStorage
        };

        static Action<bool> permissionCallback;



        /// <summary>
        /// True when the single permission is granted, and always true below API 23.
        /// </summary>
        public static bool HasPermission(Context context, string permission)
        {
            return GetGrantedPermissions(context, permission).Count > 0;
        }

        public static bool HasPermissionAny(Context context, params string[] permissions)
        {
            return GetGrantedPermissions(context, permissions).Count > 0;
        }

        /// <summary>
        /// An empty array gives 0 == 0 and so returns true.
        /// </summary>
        public static bool HasPermissionAll(Context context, params string[] permissions)
        {
            return GetGrantedPermissions(context, permissions).Count == permissions.Length;
        }

        public static bool HasGranularPermissions()
        {
            return (int)global::Android.OS.Build.VERSION.SdkInt >= 23;
        }


        public static void RequestPermissions(Action<bool> callback, params string[] permissions)
        {
            // With an empty list or below API 23, permissions are granted at install time, so
            // success is reported without asking.
            if (!permissions.HasItems() || !HasGranularPermissions())
            {
                callback?.Invoke(true);
                return;
            }

            //no context? cannot request
            if (MainActivity.CONTEXT == null)
            {
                callback?.Invoke(false);
                return;
            }

            //already has permission
            if (HasPermissionAll(MainActivity.CONTEXT, permissions))
            {
                callback?.Invoke(true);
                return;
            }

            //release any previous callback waiting
            if (MainActivity.PERMISSION_CALLBACK != null)
            {
                // The displaced caller gets false so it is not left waiting forever.
                MainActivity.PERMISSION_CALLBACK.Invoke(false);
            }

            //otherwise, request and wait for response
            MainActivity.PERMISSION_CALLBACK = callback;
            MainActivity.CONTEXT.RequestPermissions(permissions, MainActivity.REQUEST_PERMISSION_ACCESS);
        }

        //filter out permissions we have already been granted
        public static List<string> GetGrantedPermissions(Context context, params string[] permissions)
        {
            //legacy
            if (!HasGranularPermissions())
            {
                // Returns the input unchanged, which makes every Has* check true on these
                // versions.
                return permissions.ToList();
            }

            //no context, cannot request permissions, so assume no permissions
            if (context == null)
            {
                //empty list
                return new List<string>();
            }

            //fetch grated permissions
            List<string> grantedPermissions = new List<string>();
            foreach (string permission in permissions)
            {
                //load the granted permissions
                if (context.CheckSelfPermission(permission) == global::Android.Content.PM.Permission.Granted)
                {
                    grantedPermissions.Add(permission);
                }
            }

            return grantedPermissions;
        }

        public static bool HasAllRequiredPermissions(Context context)
        {
            return HasPermissionAll(context, REQUIRED_PERMISSIONS);
        }

        public static List<string> GetNeededRequiredPermissions(Context context)
        {
            // Returns the required permissions not yet granted, e.g. only Camera when just that
            // one is denied; with a null context on API 23+ all eight are returned.
            return REQUIRED_PERMISSIONS.Except(GetGrantedPermissions(context, REQUIRED_PERMISSIONS)).ToList();
        }

        public static bool HasExternalStoragePermission(Context context)
        {
            return HasPermission(context, Manifest.Permission.ReadExternalStorage);
        }

        public static void RequestExternalStoragePermission(Action<bool> callback)
        {
            RequestPermissions(callback, Manifest.Permission.ReadExternalStorage);
        }

        public static bool HasLocationPermission(Context context)
        {
            // Either coarse or fine location is enough to count as having location access.
            return HasPermissionAny(context, Manifest.Permission.AccessCoarseLocation, 
                Manifest.Permission.AccessFineLocation);
        }

        public static void RequestLocationPermission(Action<bool> callback)
        {
            RequestPermissions(callback, Manifest.Permission.AccessCoarseLocation, 
                Manifest.Permission.AccessFineLocation);
        }

        public static bool HasCameraPermission(Context context)
        {
            return HasPermission(context, Manifest.Permission.Camera);
        }

        public static void RequestCameraPermission(Action<bool> callback)
        {
            RequestPermissions(callback, Manifest.Permission.Camera);
        }

    }
}
