/*
 * Builds the contents of two popup tabs. ProjectPopupTab shows a survey's project attributes, an
 * estimated package delivery date and a list of attachments that can be tapped to open.
 * ScannedBarcodesPopupTab shows a question's scanned barcodes, one row per distinct barcode value
 * with its symbology. Each constructor builds its whole view tree up front and appends it to the
 * inherited Children collection. Label texts are set or bound once from the model and the barcode
 * dictionary at construction time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Survey.Helper;
using System.Windows.Input;
using PCLStorage;
using Xamarin.Forms.Maps;

namespace talraRel {
    /// <summary>
    /// Stacks up to four sections from top to bottom: attributes, the delivery note, attachments
    /// and a closing separator line.
    /// </summary>
    public class ProjectPopupTab : PopupTab {
        public ProjectPopupTab(CustomPage page, PopupContext surveyPlace) : base(page, "Project") {
            SurveyModel SurveyModel = surveyPlace.survey;
            // ToList gives a new list, so the Insert and Remove calls below change only this local
            // copy and not the model's work_attributes.
            List<string> work_attributes = SurveyModel.work_attributes.AsNotNull().ToList();
            if (SurveyModel.is_printing_required) {
                // Printing is inserted at the front first, so it ends up right after Recurring
                // when both apply. For example, with model attributes [a, b], printing required
                // and recurring without slots, the list becomes [Recurring, Printing, a, b].
                work_attributes.Insert(0, "Printing");
            }

            // A recurring survey is only labelled Recurring when it has no assignment slots.
            if (SurveyModel.is_recurring && !SurveyModel.has_assignment_slots) {
                work_attributes.Insert(0, "Recurring");
            }

            // When both shipment attributes are present, only shipment_clientdirect is kept.
            // List.Remove deletes just the first matching entry.
            if (work_attributes.AsNotNull().Contains("shipment_clientdirect") && work_attributes.AsNotNull().Contains("shipment_required")) {
                work_attributes.Remove("shipment_required");
            }

            // The title and the grid are added together, and only when at least one attribute is
            // left after the steps above.
            if (work_attributes.HasItems()) {
                ContentView work_attributes_title_container = new ContentView {
                    Padding = new Thickness(10, 15, 10, 0),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Content = new CustomLabel(NamedSize.Medium) {
                        Style = UI.Styles.LabelCondensedLarge,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        TextColor = UI.LightBlack,
                        Text = "Project Attributes"
                    }
                };
                base.Children.Add(work_attributes_title_container);

                ContentView work_attributes_container = new ContentView {
                    Padding = new Thickness(20, 0, 20, 0),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Content = new WorkAttributesGrid(SurveyModel, work_attributes, false)
                };
                base.Children.Add(work_attributes_container);
            }

            string est_delivery_text = "";
            // All six conditions must hold. Shipping must be required, the survey must have
            // shipments, and the place's assignment must be assigned. The place must also have no
            // response, must not be a parent, and must have shipments bound to it.
            if (surveyPlace.survey.shipment_required && surveyPlace.survey.shipments.HasItems() && surveyPlace.survey_place.assignment.is_assigned && surveyPlace.survey_place.response == null && !surveyPlace.survey_place.is_parent && surveyPlace.survey_place.assignment.has_bound_shipments) {
                ShippingModel shipment = null;
                // Only the first bound shipment is consulted for the date.
                if (surveyPlace.survey_place?.assignment?.has_bound_shipments == true) {
                    shipment = surveyPlace.survey_place.assignment.bound_shipments.FirstOrDefault();
                }

                // A null date or DateTime.MinValue is treated as no estimate. The "d" format gives
                // the short date of the current culture. The leading newline puts the text on its
                // own line below the label's top edge.
                if (shipment != null && shipment.est_delivery_date != null && shipment.est_delivery_date != DateTime.MinValue) {
                    est_delivery_text = string.Format("\nEst. Package Delivery: {0}", shipment.est_delivery_date.Value.ToString("d"));
                }
            }
            // This label is always added to Children, but it is hidden when no delivery text was
            // produced.
            var est_pay_out_time = new ContentView {
                Content = new CustomLabel(NamedSize.Medium) {
                    Style = UI.Styles.LabelCondensedLarge,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    TextColor = UI.LightBlack,
                    Text = est_delivery_text
                },
                IsVisible = !string.IsNullOrEmpty(est_delivery_text)
            };
            base.Children.Add(est_pay_out_time);

            // FilteredAttachments is called here for the test and called again for the loop below.
            // The section appears only when the place has matching attachments.
            if (surveyPlace.survey.FilteredAttachments(surveyPlace.place).HasItems()) {
                StackLayout projectAttachmentsRoot = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { } };
                projectAttachmentsRoot.Children.Add(new CustomLabel(NamedSize.Medium) {
                    Style = UI.Styles.LabelCondensedLarge,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    TextColor = UI.LightBlack,
                    Text = "Project Attachments"
                });
                foreach (AttachmentModel a in surveyPlace.survey.FilteredAttachments(surveyPlace.place)) {
                    var projectNameLabel = new CustomLabel(UI.Styles.LabelProjectTitle) { Text = a.title };
                    // The description line collapses when an attachment has no description. The
                    // printing badge below likewise shows only when printing_required is true.
                    var projectDescLabel = new CustomLabel(UI.Styles.LabelProjectSubTitleA) { Text = a.description, IsVisible = !string.IsNullOrEmpty(a.description) };
                    var printingRequired = new StackLayout {
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Spacing = 6,
                        Padding = 0,
                        Children = {
                        new Image{ Source = ImageSource.FromFile("printing_icon.png"), HeightRequest = 14, WidthRequest = 14, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center},
                        new CustomLabel(UI.Styles.LabelPlaceStatus) {
                          TextColor = UI.Highlight,
                          HorizontalOptions=LayoutOptions.Start,
                          HorizontalTextAlignment = TextAlignment.Start,
                          VerticalTextAlignment=TextAlignment.Center,
                          VerticalOptions=LayoutOptions.Center,
                          FontSize=12,
                          Text="Printing Required"},
                      },
                      IsVisible = a.printing_required
                    };
                    // Each attachment row is a top border followed by a padded horizontal line.
                    // That line holds the title, description and printing badge on the left and a
                    // disclosure arrow pushed to the end.
                    var tabView = new StackLayout() {
                        Orientation = StackOrientation.Vertical,
                        VerticalOptions = LayoutOptions.StartAndExpand,
                        Padding = 0,
                        Children = {
                          new BoxView { Style = UI.Styles.BorderH },
                          new StackLayout{
                            Padding = new Thickness(10),
                            Orientation=StackOrientation.Horizontal,
                            Children = {
                              new StackLayout{ Orientation=StackOrientation.Vertical, VerticalOptions=LayoutOptions.StartAndExpand, Spacing = 0,
                                Children = { projectNameLabel, projectDescLabel, printingRequired }
                              },
                              new Image{ Source = ImageSource.FromFile("disclosure.png"), HeightRequest = 20, WidthRequest = 20, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.EndAndExpand }
                            }
                          }
                      }
                    };
                    // Tapping the row pushes a detail page for this attachment and the survey id
                    // onto the tab's Navigation stack. The lambda captures the foreach variable,
                    // which C# creates fresh on each iteration, so each row opens its own
                    // attachment.
                    tabView.GestureRecognizers.Add(new TapGestureRecognizer() {
                        Command = new Command(async () => await Navigation.PushAsync(new AttachmentDetailPage(a, surveyPlace.survey._id) { BackgroundColor = UI.White }, App.ShouldAnimate))
                    });
                    projectAttachmentsRoot.Children.Add(tabView);
                }

                // A final border closes the list below the last row, since each row draws only its
                // top border.
                projectAttachmentsRoot.Children.Add(new BoxView { Style = UI.Styles.BorderH });
                base.Children.Add(projectAttachmentsRoot);
            }

            // A light separator is always appended at the bottom, even when every section above is
            // empty or hidden.
            base.Children.Add(new ContentView {
                Padding = new Thickness(20, 5, 20, 0),
                Content = new BoxView { Style = UI.Styles.BorderLightH }
            });
        }
    }


    /// <summary>
    /// Lays out a two-column table inside a grey background stack. The first child is a white block
    /// with an explanatory sentence and BARCODE/TYPE column headings, followed by one
    /// BarcodeInfoCell per barcode.
    /// </summary>
    public class ScannedBarcodesPopupTab : SimplePopupTab {
        public ScannedBarcodesPopupTab(CustomPage page, QuestionModel question) : base(page, null, true) {
            var header = new StackLayout() {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 0,
                Padding = 12,
                Children = {
          new CustomLabel(NamedSize.Medium) {
            Text = "Below is a list of the scanned barcodes for this question.",
            Style = UI.Styles.PaymentEarningsLabel,
            HorizontalTextAlignment = TextAlignment.Start,
            FontSize = 15
          }
        }
            };

            // The fixed heading widths and spacing line the headings up roughly over the key and
            // value labels in each cell.
            var title = new StackLayout() {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.LightBlueGrey,
                Padding = new Thickness(7, 10),
                Spacing = 50,
                Children = {
          new CustomLabel(UI.Styles.HistoryInvertTitle) { Text = "BARCODE", WidthRequest = 110, HorizontalOptions = LayoutOptions.Start },
          new CustomLabel(UI.Styles.HistoryInvertTitle) { Text = "TYPE", HorizontalOptions = LayoutOptions.Start, WidthRequest = 250 },
        }
            };

            var titleAndHeader = new StackLayout() {
                Spacing = 0,
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Children = {
          header,
          title
        }
            };

            // Keys are barcode data strings and values are symbologies run through ToProper.
            var barcodeDict = new Dictionary<string, string>();
            // With a null question the dictionary stays empty, and the tab shows only the header
            // and column titles.
            if (question != null) {
                // DistinctBy keeps the first barcode for each data value, so a barcode scanned
                // twice produces one row. It also keeps Dictionary.Add from throwing on a
                // duplicate key.
                foreach (var b in question.barcode_list.AsNotNull().DistinctBy(x => x.data)) {
                    barcodeDict.Add(b.data, b.symbology.ToProper());
                }
            }

            var barcodesStack = new StackLayout() {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.BackgroundGrey,
                Children = { titleAndHeader }
            };

            // Each KeyValuePair becomes the BindingContext of its own cell, and the cell's
            // bindings read Key and Value from it.
            foreach (var barcode in barcodeDict) {
                var cell = new BarcodeInfoCell();
                cell.BindingContext = barcode;
                barcodesStack.Children.Add(cell);
            }

            base.Children.Add(barcodesStack);
            // UpdateLayout is called only after the stack has been added to Children, so it sees
            // the complete content.
            UpdateLayout();
        }


        /// <summary>
        /// A single table row with a bold 150-wide key label and a 250-wide value label side by
        /// side, plus a bottom border. It has no data of its own and depends on its BindingContext
        /// exposing Key and Value properties, such as the KeyValuePair set by the enclosing
        /// constructor.
        /// </summary>
        class BarcodeInfoCell : ContentView {
            public BarcodeInfoCell() {
                var keyLabel = new CustomLabel(UI.Styles.PaymentDetailValueLabel) {
                    HorizontalOptions = LayoutOptions.Start,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 14,
                    LineBreakMode = LineBreakMode.WordWrap,
                    WidthRequest = 150
                };
                // Binding by property name means any BindingContext without a Key property simply
                // leaves this label empty.
                keyLabel.SetBinding(Label.TextProperty, "Key");

                // Word wrap lets long symbology names break onto further lines within the fixed
                // width instead of widening the row.
                var valueLabel = new CustomLabel(UI.Styles.PaymentDetailValueLabel) {
                    HorizontalOptions = LayoutOptions.Start,
                    LineBreakMode = LineBreakMode.WordWrap,
                    WidthRequest = 250,
                    FontSize = 14
                };
                valueLabel.SetBinding(Label.TextProperty, "Value");

                Content = new StackLayout() {
                    Padding = 0,
                    BackgroundColor = UI.White,
                    Children = {
            new StackLayout(){
              // Bottom padding is zero, so the space between rows comes from the border BoxView
              // added after this inner stack.
              Padding = new Thickness(10, 10, 10, 0),
              Spacing = 0,
              Children = {
                new StackLayout() {
                  Orientation = StackOrientation.Horizontal,
                  Padding = 0,
                  Spacing = 30,
                  Children = {
                    keyLabel,
                    new ContentView() {
                      HorizontalOptions = LayoutOptions.FillAndExpand,
                      VerticalOptions = LayoutOptions.FillAndExpand,
                      Content = valueLabel
                    }
                  }
                }
              }
            },
            new BoxView(){ Style = UI.Styles.BorderH }
          }
                };
            }
        }
    }
}
