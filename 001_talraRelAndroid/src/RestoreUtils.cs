/*
 * Keeps a static list of restorable pages, at most one per pageType, and picks the one with the
 * highest priority. AddRestore inserts or updates entries, UpdateRestore drops pages no longer
 * attached to a parent, and GetRestore sorts by priority and returns the first. RemoveRestore and
 * ClearRestore discard entries. The list is created on the first AddRestore; before that, the
 * other methods do nothing or return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android;
using Android.Content;
using Android.Graphics;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Provider;
using Android.Media;

using Android.Content.Res;

using Android.Graphics.Drawables;
using Android.Gms.Maps;

using Survey;
using Survey.Helper;

namespace talraRel.Android
{
    public static class RestoreUtils
    {
        static List<PageInfo> activePages;

        //add to the restore page
        public static void AddRestore(PageInfo page)
        {
            if (activePages == null)
            {
                activePages = new List<PageInfo>();
            }

            if (page != null && page.priority > 0)
            {
                //if existing type, override and retain priority

                PageInfo existing = activePages.FirstOrDefault(x => x.pageType == page.pageType);
                if (existing != null)
                {
                    existing.page = page.page;
                    existing.data = page.data;
                    return;
                }
                else
                {
                    activePages.Add(page);
                }
            }

            UpdateRestore();
        }

        public static void UpdateRestore()
        {
            if (activePages == null || !activePages.HasItems())
            {
                return;
            }

            //cleanup any pages which are not mounted
            activePages = activePages.Where(x => x?.page?.Parent != null && (x.page.Parent.GetType() != typeof(Xamarin.Forms.NavigationPage) || x.page.Parent.Parent != null)).ToList();
        }

        //remove from the restore page
        public static void RemoveRestore(PageInfo page)
        {
            if (activePages == null)
            {
                return;
            }

            PageInfo existing = activePages.FirstOrDefault(x => x.pageType == page.pageType);
            if (existing != null)
            {
                activePages.Remove(existing);
            }
        }

        //return the top restore page
        public static PageInfo GetRestore()
        {
            if (activePages == null)
            {
                return null;
            }

            //sort by priority in descending order
            activePages.Sort((x, y) =>
            {
                return y.priority.CompareTo(x.priority);
            });

            return activePages.FirstOrDefault();
        }

        public static void ClearRestore()
        {
            if (activePages == null)
            {
                return;
            }

            activePages.Clear();
        }
    }
}
