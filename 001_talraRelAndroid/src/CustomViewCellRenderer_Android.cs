/*
 * Renders MessagesChatBubbleCell rows and gives a row the comments_emailbg drawable as background
 * when its binding context is a UserNoteModel with is_replying set.
 */
using System;
using Android.Runtime;
using Android.Views;
using Android.Content;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

[assembly: Xamarin.Forms.ExportRenderer(typeof(talraRel.MessagesChatBubbleCell), typeof(talraRel.Android.CustomViewCellRenderer_Android))]
namespace talraRel.Android
{
	using global::Android.Graphics.Drawables;
	using global::Android.Support.V4.Content;

	public class CustomViewCellRenderer_Android : ViewCellRenderer
	{
		public CustomViewCellRenderer_Android(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		public CustomViewCellRenderer_Android()
		{		
			
		}
		protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView,
			ViewGroup parent, Context context)
		{
			var view = base.GetCellCore(item, convertView, parent, context);

			// The cast holds because this renderer is registered only for MessagesChatBubbleCell.
			var cell = (MessagesChatBubbleCell)item;
			var listItem = item?.BindingContext as UserNoteModel;
			if (listItem != null && listItem.is_replying)
			{
				Drawable img = ContextCompat.GetDrawable(context, Resource.Drawable.comments_emailbg);
				view.SetBackground(img);
			}
			else
			{
				// Clearing matters because convertView may be a recycled row still carrying the
				// drawable from a replying note.
				view.SetBackgroundResource(0);
			}
			return view;
		}
	}
}
