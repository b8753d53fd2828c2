/*
 * Shows a vertical list of tappable note actions, one NoteActionCell per UserNoteAction in
 * NoteActions, and reports a tap to onActionSelected with the tapped action and the layout's
 * UserNoteModel binding context. Cells are kept in the cells list and reused each time NoteActions
 * changes, with new ones created only when there are more actions than cells.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
	public class NoteActionLayout : StackLayout
	{
		public static readonly BindableProperty NoteActionsProperty = BindableProperty.Create(
			propertyName: "NoteActions",
			returnType: typeof(List<UserNoteAction>),
			declaringType: typeof(NoteActionLayout),
			defaultValue: null,
			propertyChanged: OnNoteActionsChanged
		);

		public List<UserNoteAction> NoteActions
		{
			get { return (List<UserNoteAction>)GetValue(NoteActionsProperty); }
			set
			{
				if (NoteActions != value)
				{
					SetValue(NoteActionsProperty, value);
				}
			}
		}

		public Func<UserNoteAction, UserNoteModel, Task> onActionSelected { get; set; }

		/// <summary>
		/// Cell pool kept across changes; cells past the current action count keep a null binding
		/// context and are left out of Children.
		/// </summary>
		public List<NoteActionCell> cells = new List<NoteActionCell>();

		public NoteActionLayout() : base()
		{
			this.HorizontalOptions = LayoutOptions.FillAndExpand;
			this.VerticalOptions = LayoutOptions.Fill;
			this.Spacing = 2;
		}

		private static void OnNoteActionsChanged(BindableObject bindable, object oldValue, object newValue)
		{
			if (((List<UserNoteAction>)newValue).HasItems())
			{
				var actions = ((List<UserNoteAction>)newValue);

				var layout = bindable as NoteActionLayout;
				if (layout?.cells == null) return;

				layout.Children?.Clear();

				if (actions == null || !actions.HasItems()) return;

				// Walks up to the larger of the two counts: with 2 actions and 3 pooled cells,
				// cells 0 and 1 get the actions and cell 2 is set to null and not added.
				for (var i = 0; i < actions.Count || i < layout.cells.Count; i++)
				{
					var item = (i < actions.Count) ? actions[i] : null;
					var cell = (i < layout.cells.Count) ? layout.cells[i] : null;

					if (item != null && cell == null)
					{
						cell = new NoteActionCell();
						cell.label.SetBinding(Label.TextProperty, new Binding("title"));
						layout.cells.Add(cell);
						// The command reads the cell's binding context at tap time, so a reused
						// cell reports whatever action it currently holds; nothing is invoked
						// unless the handler is set and both contexts have the expected types.
						cell.GestureRecognizers.Add(new TapGestureRecognizer
						{
							Command  = new Command(async () => 
								{
                                    if (layout?.onActionSelected != null)
                                    {
                                        if (cell?.BindingContext is UserNoteAction && layout.BindingContext is UserNoteModel)
                                        {
                                            await layout.onActionSelected.Invoke((UserNoteAction)cell.BindingContext, (UserNoteModel)layout.BindingContext);
                                        }
									}
								}
							)
						});
					}

					cell.BindingContext = item;
					if (item != null)
					{ 
						layout.Children.Add(cell); 
					}
				}
			}
		}

		public class NoteActionCell : StackLayout
		{
			public CustomLabel label;

			public NoteActionCell() : base()
			{
				this.HorizontalOptions = LayoutOptions.FillAndExpand;

				label = new CustomLabel(NamedSize.Medium, default(Color))
				{
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.Fill,
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalTextAlignment = TextAlignment.Center,
					TextColor = UI.MessageTextGrey,
					FontSize = 14
				};

				this.Children.Add(label);
			}
		}
	}
}
