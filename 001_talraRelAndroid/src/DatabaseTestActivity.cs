/*
 * Exercises the local database when the activity launches. It initialises helpers, saves a list
 * holding one survey, then loads a list back. It releases the database helper when the activity is
 * destroyed.
 */
using System;
using System.Collections.ObjectModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace talraRel.Android
{
    [Activity(Label = "DatabaseTestActivity")]
    public class DatabaseTestActivity : Activity
    {
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            await MainActivity.InitHelpers(this, true);

            var model = new SurveyListModel()
            {
                surveys = new ObservableCollection<SurveyModel>()
                {
                    new SurveyModel()
                    {
                        title = "Here's a test #2"
                    }
                }
            };

            // This save is awaited before the load below, so the read comes after the write.
            await model.Save(runAsync: false);

            var firstResult = await Model.Load<SurveyListModel>(checkBackup: false);
        }

        protected override void OnDestroy()
        {
            // Released before base.OnDestroy, which pairs it with the InitHelpers call in
            // OnCreate.
            MainActivity.DisposeDbHelper(this);
            base.OnDestroy();
        }
    }
}
