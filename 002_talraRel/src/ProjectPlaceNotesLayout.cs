/*
 * Shows the shared notes for one survey and place, each with a Remove button, followed by an
 * editor and an Add button. Every add or remove waits for the shared notes store to finish and
 * then rebuilds the whole layout from it.
 */
using System;
using Survey.Helper;
using Xamarin.Forms;

namespace talraRel
{
	public class ProjectPlaceNotesLayout : StackLayout
	{
		string survey_id;
		string place_id;
		public ProjectPlaceNotesLayout(string survey_id,string place_id)
		{
			Padding = 10;

			this.survey_id = survey_id;
			this.place_id = place_id;

			UpdateDisplay();
		}

		/// <summary>
		/// Clears and recreates every child, so the editor is new each time and its text is gone
		/// after an add.
		/// </summary>
		void UpdateDisplay()
		{
			Children.Clear();

			// When App.ProjectPlaceNotes is null, the null result is passed through AsNotNull
			// before iterating.
			foreach (ProjectPlaceNotesModel note in (App.ProjectPlaceNotes?.GetNotes(survey_id,place_id)).AsNotNull())
			{
				Grid note_cell = new Grid();
				
				note_cell.RowDefinitions.Add(new RowDefinition {
					Height=new GridLength(1.0,GridUnitType.Auto)
				});
				
				note_cell.ColumnDefinitions.Add(new ColumnDefinition {
					Width=new GridLength(1.0,GridUnitType.Star)
				});
				note_cell.ColumnDefinitions.Add(new ColumnDefinition {
					Width=new GridLength(1.0,GridUnitType.Auto)
				});

				note_cell.Children.Add(
					new CustomLabel(NamedSize.Medium)
					{
						Text = note.note,
						HorizontalOptions=LayoutOptions.FillAndExpand 
						,VerticalTextAlignment=TextAlignment.Center
						,HorizontalTextAlignment=TextAlignment.Center
					}
					,0,0
				);
				
				note_cell.Children.Add(
					new CustomButton()
					{
						Text = "Remove",
						BackgroundColor = UI.Red,
						Command = new Command(async (n)=>{
							// The note arrives as the command parameter. A note without an id is
							// not removed, and the display is not refreshed.
							ProjectPlaceNotesModel remove_note = n as ProjectPlaceNotesModel;
							if(remove_note!=null && !string.IsNullOrEmpty(remove_note.note_id)){
								var remove_task = App.ProjectPlaceNotes?.RemoveNote(survey_id,place_id,remove_note.note_id);
								if(remove_task!=null) await remove_task;
								UpdateDisplay();
							}
						})
						,CommandParameter=note
						,HorizontalOptions=LayoutOptions.End
						,HeightRequest = (App.IsAndroid ? 50 : 30)   //this is to create the same touch-target height for both platforms
						,WidthRequest = (App.IsAndroid ? 90 : 70)
						,VerticalOptions=LayoutOptions.CenterAndExpand
					}
					,1,0
				);

				Children.Add(note_cell);
				Children.Add(
					new BoxView
					{
						Style = UI.Styles.BorderH
					}
				);
			}

			CustomEditor new_note_entry = new CustomEditor
			{
				HeightRequest = 100
			};
			StackLayout sp = new StackLayout();
			sp.Children.Add(new CustomLabel(NamedSize.Medium) { Text = "Add a new note:" });
			sp.Children.Add(new_note_entry);
			sp.Children.Add(
				new CustomButton()
				{
					Text = "Add",
					Command = new Command(async ()=>{
						// With no shared store, the add is skipped, but the display is still
						// rebuilt, which discards the typed text.
						var add_task = App.ProjectPlaceNotes?.AddNote(survey_id,place_id,new_note_entry.Text);
						if(add_task!=null) await add_task;
						UpdateDisplay();
					})
				}
			);
			Children.Add(sp);
		}
	}
}
