/*
 * Lists example responses that have a valid url. Tapping one records a tracking event with its
 * survey and response ids, then opens the url in a web page with a white background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Survey.Helper;

namespace talraRel
{
    public class ExampleResponseSummaryPage : CustomPage
    {
        CustomListView listView = new CustomListView(typeof(ExampleResultCell), false, false);

        public ExampleResponseSummaryPage(List<ExampleResultModel> example_results)
        {
			Title = "Example Responses";

            // Entries without a valid url are left out, so every row shown has a page to open.
            listView.ItemsSource = example_results.AsNotNull().Where(x => Utilities.IsValid(x.url));
            listView.ItemTapped += new EventHandler<ItemTappedEventArgs>(async (object sender, ItemTappedEventArgs e) => {
                var example = (ExampleResultModel)e.Item;
                if (example != null)
                {
					TrackingHelper.TrackEvent(
					 "ExampleResponse", "View",
					 "ExampleResponseSummaryPage",
					 new Dictionary<string, string>{
						{"survey_id",example.survey_id},
						{"response_id",example.result_id}
					});

                    await Navigation.PushAsync(new WebPage(example.url, example.title, false, example.description)
					{
                        BackgroundColor = UI.White
                    }, App.ShouldAnimate);
                }
                (sender as ListView).SelectedItem = null;
            });
          
            Content = new StackLayout
            {
                Padding = 10,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    listView
                }
            };
        }
    }
}
