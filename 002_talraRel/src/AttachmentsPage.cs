/*
 * Lists attachments and opens a detail page for the tapped one, passing the survey id along.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace talraRel
{
    public class AttachmentsPage : CustomPage
    {
		CustomListView listView = new CustomListView(typeof(AttachmentCell));

        public AttachmentsPage(List<AttachmentModel> attachments, string survey_id = null)
        {
            Title = "Attachments";

			listView.ItemsSource = attachments;
			// Pushes a white AttachmentDetailPage for the tapped item, then clears the selection
			// so the same row can be tapped again.
			listView.ItemTapped += async (sender, e) =>
			{
				var attachment = (AttachmentModel)e.Item;
				if (attachment != null)
				{
					await this.Navigation.PushAsync(new AttachmentDetailPage(attachment, survey_id) { BackgroundColor = UI.White }, App.ShouldAnimate);
				}
				(sender as ListView).SelectedItem = null;
			};

            Content = new StackLayout
            {
                Padding = 10,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { listView }
            };
		}
	}
}
