/*
 * Builds one row of an icon and a green label for a survey's work attribute, mapping attribute
 * keys to display text and image files.
 */
using Xamarin.Forms;
using Survey.Helper;

namespace talraRel
{
	public class WorkAttributeLayout: StackLayout
	{
		/// <summary>
		/// The icon is fixed at 17 by 17 and scaled to fit, so the label is what sets the row's
		/// height.
		/// </summary>
		public WorkAttributeLayout(string icon, string label)
		{
			Orientation = StackOrientation.Horizontal;
            VerticalOptions = LayoutOptions.CenterAndExpand;
			Spacing = 2;
			Padding = 0;

			Children.Add(new Image() { Source = ImageSource.FromFile(icon), HeightRequest = 17, WidthRequest = 17, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center });
			Children.Add(new CustomLabel(UI.Styles.LabelPlaceStatus) { TextColor = UI.Green, HorizontalOptions = LayoutOptions.Start, HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, Text = label });
		}

        /// <summary>
        /// Matching is exact and case-sensitive. Most keys are lower case, but "Recurring" and
        /// "Printing" match only with a capital first letter. Any other key returns null, which
        /// callers have to filter out.
        /// </summary>
        public static WorkAttributeLayout Create(SurveyModel survey, string work_attribute)
		{
			string label = "";
			string icon = "";
			switch (work_attribute)
			{
				// Both audit kinds share the same icon and differ only in their label.
				case "advanced_audit":
					label = "Advanced Audit";
					icon = "audit_icon.png";
					break;
				case "audit":
					label = "Audit";
					icon = "audit_icon.png";
					break;
				case "demo":
					label = "Demo";
					icon = "demo_icon.png";
					break;
				case "distribution":
					label = "Distribution";
					icon = "distribution_icon.png";
					break;
				case "installation":
					label = "Installation";
					icon = "installation_icon.png";
					break;
				case "representation":
					label = "Representation";
					icon = "representation_icon.png";
					break;
				case "restocking":
					label = "Restocking";
					icon = "restocking_icon.png";
					break;
				case "selling":
					label = "Selling";
					icon = "selling_icon.png";
					break;
                // Both shipment keys add the survey's ship_first_visit_only flag to the label,
                // giving for example "Shipment Required (1st Visit Only)" when the flag is true.
                case "shipment_required":
					label = "Shipment Required" + (survey.ship_first_visit_only ? " (1st Visit Only)" : "");
                    icon = "shipment_icon.png";
                    break;
                case "shipment_clientdirect":
					label = "Shipment to Store / Holding Location" + (survey.ship_first_visit_only ? " (1st Visit Only)" : "");
                    icon = "shipment_icon.png";
                    break;
                case "Recurring":
                    label = "Recurring";
                    icon = "restore_icon.png";
                    break;
				case "Printing":
					label = "Printing Required";
					icon = "printing_icon.png";
					break;
				default:
					return null;
			}

			return new WorkAttributeLayout(icon, label);
		}
	}
}
