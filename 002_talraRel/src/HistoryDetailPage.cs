/*
 * Builds a detail page for one assignment history entry: a header with its title, amount,
 * completion title and payout date, then its visits in a grouped, collapsible list. UpdateDisplay
 * rebuilds the groups from the entry's visits each time it runs. It groups them by status, sorts
 * them into a fixed order and empties any group whose key is in the shared filters list. Tapping a
 * group header adds or removes that key in filters and calls UpdateDisplay again. The constructor
 * calls UpdateDisplay once to fill the list.
 */
using Survey.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using talraRel.Helpers;

namespace talraRel 
{
    public class HistoryDetailPage : CustomPage
    {
        CustomLabel lifetimeEarningsLabel;
        CustomLabel lifetimeVisitsLabel;
        CustomListView historyList;
        AssignmentHistoryEntryModel payout;

        /// <summary>
        /// Holds the display keys of collapsed groups, such as "VISIT APPROVED". It lives on the
        /// page because every rebuild creates new group objects, which carry no collapse state of
        /// their own.
        /// </summary>
        List<string> filters = new List<string>();

        public HistoryDetailPage(AssignmentHistoryEntryModel payout)
        {
            // Falls back to "Project Assignment" when the entry's title is null.
            Title = (payout?.title ?? "Project Assignment") + " History";
            this.payout = payout;

            StackLayout pageLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Spacing = 0,
                Padding = 8
            };

            pageLayout.Children.Add(new StackLayout()
            {
                Spacing = 0,
                Padding = 0,
                Children =
                {
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new CustomLabel(Xamarin.Forms.NamedSize.Large)
                            {
                                Text = $"{payout.title}",
                                Style = UI.Styles.LabelPlaceName
                            },
                            new CustomLabel(Xamarin.Forms.NamedSize.Large)
                            {
                                HorizontalOptions = LayoutOptions.EndAndExpand,
                                Text = $"{payout.amount_cents_formatted}",
                                IsVisible = payout.amount_cents != 0,
                                MinimumWidthRequest = 150,
                                Style = UI.Styles.LabelPlaceName
                            }
                        }
                    },
                    new CustomLabel(Xamarin.Forms.NamedSize.Large)
                    {
                        Text = $"{payout.completion_title}",
                        Style = UI.Styles.PaymentDetailDetailsLabel
                    },
                    new CustomLabel(Xamarin.Forms.NamedSize.Large)
                    {
                        Text = $"{payout.payout_date_formatted}",
                        Style = UI.Styles.PaymentStatusTitle,
                        IsVisible = !string.IsNullOrEmpty(payout.payout_date_formatted)
                    },
                }
            });

            historyList = new CustomListView(typeof(HistoryDetailCell), true)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
            };

            // Each group header gets its own cell. The tap handler receives that header's binding
            // context, which is the group.
            historyList.GroupHeaderTemplate = new DataTemplate(() =>
            {
                var cell = new GroupHeaderCell(true);

                cell.OnCollapseTapGesture += (context) =>
                {
                    var detail = context as Model.Grouping<string, HistoryDetailContext>;

                    if (detail != null)
                    {
                        // Toggling membership in filters is what persists the collapse. The
                        // collapsed flag flipped below is on a group that UpdateDisplay is about
                        // to replace.
                        if (filters.Contains(detail.Key))
                        {
                            filters.Remove(detail.Key);
                        }
                        else
                        {
                            filters.Add(detail.Key);
                        }

                        detail.collapsed = !detail.collapsed;

                        UpdateDisplay();
                    }
                };

                return cell;
            });
            // Clears the selection so a tapped row does not stay highlighted.
            historyList.ItemTapped += (sender, e) => { historyList.SelectedItem = null; };

            var detailDivider = new CustomDivider("DETAILS") { BackgroundColor = UI.LightBlueGrey };
            detailDivider.label.Style = UI.Styles.HistoryInvertTitle;
            detailDivider.label.Margin = new Thickness(0, 4, 0, 4);

            // Only the list fills the page. The entry header, pending-amount note and divider sit
            // in historyList.Header, so they scroll together with the rows.
            Content = historyList;

            historyList.Header = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = UI.White,
                Children =
                {
                    pageLayout,
                    new BoxView
                    {
                        Style = UI.Styles.BorderH,
                        IsVisible = payout.is_amount_pending
                    },
                    new ContentView
                    {
                        Padding = new Thickness(10, 4),
                        Content = new CustomLabel(NamedSize.Large)
                        {
                            Text = "Note: Amounts denoted with an asterisk (*) have yet to be finalized and may change before approval.",
                            Style = UI.Styles.PaymentDetailMemoLabel,
                            IsVisible = payout.is_amount_pending,
                            FontSize = 13
                        }
                    },
                    detailDivider
                }
            };

            UpdateDisplay();
        }

        void UpdateDisplay()
        {
            // Touches ItemsSource, so the rebuild is posted to the main thread. This applies
            // whether it starts from the constructor or from a header tap.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (App.IsAndroid)
                {
                    // To clear display Android has an issue where it still persists the rendered views, but just hides them
                    historyList.ItemsSource = null;
                }

                var visits = payout?.visits.AsNotNull();

                // Group keys become display text, for example "pending_visit_review" becomes
                // "PENDING VISIT REVIEW". The sort and the filters both compare against this text
                // form.
                var filteredList = visits?.GroupBy(visit => visit.combined_status)
                    .Select(visitGroup => new Model.Grouping<string, HistoryDetailContext>(visitGroup.Key.Replace('_', ' ').ToUpper(), visitGroup.Select(x => new HistoryDetailContext(x)), default))
                    .ToList();

                // Returning 1 places x after y. For example, x "PAYMENT PROCESSING" and y "VISIT
                // APPROVED" returns 1 at the fourth check, so processing lands after approved.
                // Together the checks aim for the order: VISIT INVALIDATED, VISIT REVIEWED,
                // PENDING VISIT REVIEW, VISIT APPROVED, PAYMENT PROCESSING, PAYMENT COMPLETED.
                filteredList.Sort((x, y) =>
                {
                    if (x.Key == "VISIT APPROVED" && y.Key != "PAYMENT PROCESSING" & y.Key != "PAYMENT COMPLETED")
                    {
                        return 1;
                    }

                    if (x.Key == "PENDING VISIT REVIEW" && (y.Key == "VISIT REVIEWED" || y.Key == "VISIT INVALIDATED"))
                    {
                        return 1;
                    }

                    if (x.Key == "VISIT REVIEWED" && y.Key == "VISIT INVALIDATED")
                    {
                        return 1;
                    }

                    if (x.Key == "PAYMENT PROCESSING" && y.Key != "PAYMENT COMPLETED")
                    {
                        return 1;
                    }

                    if (x.Key == "PAYMENT COMPLETED")
                    {
                        return 1;
                    }

                    return -1;
                });

                // Runs before ItemsSource is assigned, so collapsed groups reach the list already
                // empty and only their headers show.
                ApplyFilters(filteredList, filters);

                historyList.ItemsSource = filteredList;
            });
        }

        /// <summary>
        /// Sets each group's collapsed flag from filters and removes the rows of collapsed groups.
        /// Expanding a group again works because the next UpdateDisplay regroups from the entry's
        /// visits and refills it.
        /// </summary>
        void ApplyFilters(List<Model.Grouping<string, HistoryDetailContext>> groups, List<string> filters)
        {
            foreach (var group in groups)
            {
                group.collapsed = filters.Contains(group.Key);

                if (group.collapsed)
                {
                    group.Clear();
                }
            }

            return;
        }
    }
}
