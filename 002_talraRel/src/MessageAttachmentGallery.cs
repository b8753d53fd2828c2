/*
 * Lays out a list of attachment URLs as a two-column grid of images, rebuilding all rows and
 * children whenever the Attachments bindable property changes; only strings that pass IsValid and
 * isImage become images.
 */
using Xamarin.Forms;
using Survey.Helper;
using System.Collections.Generic;
using System.Linq;
using System;

namespace talraRel
{
	public class MessageAttachmentGallery : Grid
	{
		public static readonly BindableProperty AttachmentsProperty = BindableProperty.Create(
			propertyName: "Attachments",
			returnType: typeof(List<string>),
			declaringType: typeof(MessageAttachmentGallery),
			defaultValue: null,
			propertyChanged: OnAttachmentsPropertyChanged
		);

		public List<string> Attachments
		{
			get { return (List<string>)GetValue(AttachmentsProperty); }
			set 
			{
				// Assigning the same list instance does nothing, so changing the current list in
				// place does not trigger a rebuild.
				if (Attachments != value)
				{
					SetValue(AttachmentsProperty, value);
				}
			}
		}

		public MessageAttachmentGallery() : base()
		{
			this.ColumnSpacing = 10;
			this.RowSpacing = 10;
			this.ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition{ Width = GridLength.Star},
				new ColumnDefinition{ Width = GridLength.Star}
			};
		}

		private static void OnAttachmentsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (((List<string>)newValue).HasItems())
			{
				var items = ((List<string>)newValue);

				var gallery = bindable as MessageAttachmentGallery;
				if (gallery != null)
				{
					gallery.Children?.Clear();
					gallery.RowDefinitions = new RowDefinitionCollection();

					items = items.Where(x => x.IsValid() && x.isImage()).ToList();

					var count = items.Count();
					for (int i = 0; i < count; i++)
					{
						// Each even index opens a new 60-unit row and item i goes to column i % 2,
						// row i / 2; with 3 images the third lands at column 0, row 1.
						if (i % 2 == 0) gallery.RowDefinitions.Add(new RowDefinition { Height = 60 });

						var image = new Image
						{
							Source = ImageSource.FromUri(new Uri(items[i])),
							Aspect = Aspect.AspectFill
						};
						gallery.Children.Add(
							image, 
							i % 2, 
							(int)Math.Floor(((double)i)/2)
						);
						// A last image on an even index sits alone in its row, so it spans both
						// columns.
						if (i == count - 1 && i % 2 == 0)
						{
							image.SetValue(ColumnSpanProperty, 2);
						}
					}
				}
			}
		}
	}
}
