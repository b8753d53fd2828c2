/*
 * Provides a list cell that stacks a project display, an upload progress overlay and an
 * upload-finished display at the same full size in an absolute layout, with a separator line
 * pinned to the bottom. Callers reach each layer through the public fields and show or hide the
 * separator with ToggleDivider.
 */
using System;
using Xamarin.Forms;
namespace talraRel {
	public class UploadViewCell : ViewCell {

		public UploadCell uploadCell;

		public UploadViewCell () {
			uploadCell = new UploadCell();
			View = uploadCell;
		}
	}

	public class UploadCell : AbsoluteLayout {

		public ProjectDisplay projectDisplay;
		public UploadDisplay uploadDisplay;
		public UploadFinishedDisplay uploadFinishedDisplay;
		BoxView divider;

		public UploadCell () {
			projectDisplay = new ProjectDisplay();
			// Size-proportional bounds of 1 × 1 make each layer fill the cell; later children draw
			// over earlier ones.
			Children.Add(projectDisplay, new Rectangle(0f, 0f, 1, 1), AbsoluteLayoutFlags.SizeProportional);

			uploadDisplay = new UploadDisplay();
			Children.Add(uploadDisplay, new Rectangle(0f, 0f, 1, 1), AbsoluteLayoutFlags.SizeProportional);
			// The upload overlay starts hidden; UploadDisplay.setStartUpload makes it visible.
			uploadDisplay.IsVisible = false;

			HorizontalOptions = LayoutOptions.FillAndExpand;

			uploadFinishedDisplay = new UploadFinishedDisplay();
			Children.Add(uploadFinishedDisplay, new Rectangle(0f, 0f, 1, 1), AbsoluteLayoutFlags.SizeProportional);

			divider = new BoxView {
				Style = UI.Styles.BorderH
			};
			// Only width and Y are proportional, so the divider spans the full width at the bottom
			// edge with a height of 1 pixel.
			Children.Add(divider, new Rectangle(0f, 1, 1, 1), AbsoluteLayoutFlags.WidthProportional | AbsoluteLayoutFlags.YProportional);
		}

		/// <summary>
		/// The Contains checks make repeated calls harmless, so the divider is never added twice or
		/// removed when absent.
		/// </summary>
		public void ToggleDivider(bool show) {
			if(!show && Children.Contains(divider)) {
				Children.Remove(divider);
			} else if(show && !Children.Contains(divider)) {
				Children.Add(divider, new Rectangle(0f, 1, 1, 1), AbsoluteLayoutFlags.WidthProportional | AbsoluteLayoutFlags.YProportional);
			}
		}
	}
}
