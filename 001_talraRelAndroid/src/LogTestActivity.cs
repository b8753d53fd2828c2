/*
 * Gives a visual check of FrequentLocationsHelper.GetSummary. It draws 1000 pseudo-random points
 * as small red dots on a 500 by 1000 bitmap and overlays each returned frequent location as a
 * translucent green circle. Points are generated on a thread-pool task; the summary and the
 * drawing run on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Android.OS;
using Android.App;

using WebResult = System.Collections.Generic.Dictionary<string, object>;
using Android.Runtime;

namespace talraRel.Android
{
    [Activity(Label = "LogTestActivity", Name = "com.survey.android.LogTestActivity")]
    public class LogTestActivity : global::Android.App.Activity
    {

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Seed 0 makes every run produce the same point set, so summaries can be compared
            // across runs.
            Random rand = new Random(0);

            var baseBitmap = Bitmap.CreateBitmap(Convert.ToInt16(500.0), Convert.ToInt16(1000.0), Bitmap.Config.Argb8888);

            var baseLayout = new LinearLayout(this) { Orientation = global::Android.Widget.Orientation.Vertical, LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent) };
            var imageView = new ImageView(this);

            imageView.SetImageBitmap(baseBitmap);
            SetContentView(baseLayout);


            Task.Run(async () =>
            {
                var generatedPositions = new List<Position>();

                for (int x = 0; x < 1000; x++)
                {
                    // Latitude spans 0 to 1000 and longitude 0 to 500, matching the bitmap's
                    // height and width, because points are drawn with longitude as x and latitude
                    // as y in pixels.
                    generatedPositions.Add(new Position { Latitude = rand.NextDouble() * 1000, Longitude = rand.NextDouble() * 500 });
                }

                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    var result = await FrequentLocationsHelper.GetSummary(generatedPositions);
                    var baseCanvas = new Canvas(baseBitmap);
                    var coolPaint = new Paint { };
                    coolPaint.SetARGB(255, 255, 0, 0);

                    baseCanvas.DrawColor(Color.Argb(255, 25, 20, 20));
                    generatedPositions.ForEach(position => baseCanvas.DrawCircle(Convert.ToSingle(position.Longitude),
                        Convert.ToSingle(position.Latitude), 3, coolPaint));


                    Paint fillerPaint = new Paint();

                    fillerPaint.SetARGB(100, 0, 150, 0);
                    foreach (var location in result.frequent_locations)
                    {
                        // radius_meters is used directly as a pixel radius, so circles line up
                        // with the dots only while positions are the pixel coordinates generated
                        // above.
                        baseCanvas.DrawCircle(Convert.ToSingle(location.location.longitude), Convert.ToSingle(location.location.latitude),
                            Convert.ToSingle(location.radius_meters), fillerPaint);
                    }

                    // The image view is added only after drawing finishes, so the screen stays
                    // blank until the summary returns.
                    imageView.SetImageBitmap(baseBitmap);
                    baseLayout.AddView(imageView);
                    this.SetContentView(baseLayout);
                });
            });
        }
    }
}
