/*
 * Shows a notice that this app gets no further updates, with a button that calls
 * Utilities.OpenMerchAppStoreUrl so the user can install the replacement app.
 */
using Xamarin.Forms;

namespace talraRel
{
    public class MerchTransitionPopupTab : SimplePopupTab
    {
        public MerchTransitionPopupTab(CustomPage page) : base(page)
        {
            var messageStack = new StackLayout();
            // The padding sits on the inner stack, 10 at the sides and 20 above and below, because
            // this constructor sets no padding on the tab itself.
            messageStack.Padding = new Thickness(10, 20, 10, 20);
            messageStack.Children.Add(new CustomLabel(UI.Styles.LabelLarge)
                                      {
                                          Text = "This is the last update for the Retail app. You should download and install the Merchandiser application to continue completing assignments in the future.\nOnce downloaded, you can log in with the same account information used for this application.",
                                          HorizontalTextAlignment = TextAlignment.Center,
                                          Margin = new Thickness(0,0,0,20)
                                      });

            var installMerchButton = new CustomButton{ Text = "Install Merchandiser", IsBanner = true };
            installMerchButton.Command = new Command(() => 
            { 
                Utilities.OpenMerchAppStoreUrl();  
            });
            messageStack.Children.Add(installMerchButton);

            Children.Add(messageStack);
            UpdateLayout();
        }
    }
}
