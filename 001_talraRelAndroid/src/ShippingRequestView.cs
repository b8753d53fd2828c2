/*
 * Shows an address form for a shipping request, prefilled from the payload's user contact info,
 * and exposes the current field values through read-only properties. A nested listener watches the
 * country spinner and maps country names to spinner positions, falling back to United States. It
 * reports changes back to this view, which switches the zip field's input type for Canada. The
 * constructor must inflate the layout before it builds the listener, because the listener holds
 * the spinner found during inflation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.Lang;
using Newtonsoft.Json;
using Survey.Helper;
using static talraRel.ShippingRequestPayload;

namespace talraRel.Android
{
	public class ShippingRequestView : LinearLayout, IShippingRequestView, ISpinnerValueChangedCallback<string>
    {
		private View view { get; set; }
		private TextView text_prompt { get; set; }
		private EditText text_address { get; set; }
		private EditText text_address2 { get; set; }
		private EditText text_city { get; set; }
		private EditText text_state { get; set; }
        private EditText text_zipcode { get; set; }
		private Spinner spinner_country { get; set; }
        /// <summary>
        /// Created in the constructor after SetupView, so it is still null while SetupView runs.
        /// </summary>
        private CountrySpinnerListener spinner_listener { get; set; }

		private ShippingRequestPayload model { get; set; }

        //Getters
        public string input_address => text_address.Text;
		public string input_address2 => text_address2.Text;
		public string input_city => text_city.Text;
		/// <summary>
		/// Reads the spinner's current selection rather than a separately stored value.
		/// </summary>
		public string input_country => spinner_listener.current_value;
		public string input_state => text_state.Text;
        public string input_zipcode => text_zipcode.Text;

        private class CountrySpinnerListener : Java.Lang.Object, AdapterView.IOnItemSelectedListener
        {
            /// <summary>
            /// Fallback country used when a name is not found or nothing is selected. It is matched
            /// without regard to case.
            /// </summary>
            private const string DefaultCountry = "United States";

            public ISpinnerValueChangedCallback<string> valueCallback { get; set; }
            public Context context { get; set; }
            public Spinner spinner { get; set; }

            public string current_value => GetIndexValue(spinner.SelectedItemPosition);

            public void OnItemSelected(AdapterView parent, View view, int position, long id)
            {
                if (valueCallback != null)
                {
                    valueCallback.OnSpinnerValueChanged(GetIndexValue(position));
                }
            }

            public void OnNothingSelected(AdapterView parent)
            {
                if (valueCallback != null)
                {
                    // With nothing selected, the callback still receives the default country, so
                    // the zip input type is set as for that country.
                    valueCallback.OnSpinnerValueChanged(GetIndexValue(GetValueIndex(CountrySpinnerListener.DefaultCountry)));
                }
            }

            public void SetCountry(string country)
            {
                int index = GetValueIndex(country);
                // The index is a position in the country string array and is used as a spinner
                // position, so the array and the spinner must list countries in the same order.
                spinner.SetSelection(index);

                // The callback is also invoked directly, because SetSelection does not fire
                // OnItemSelected when the position is unchanged.
                if (valueCallback != null)
                {
                    valueCallback.OnSpinnerValueChanged(GetIndexValue(index));
                }
            }

            public int GetValueIndex(string countryValue)
            {
                // Lower-cased so that lookups ignore case. The list is rebuilt from resources on
                // every call.
                List<string> items = context.Resources.GetStringArray(Resource.Array.iso_3166_countries)
                    .Select(x => x.ToLower())
                    .AsNotNull()
                    .ToList();

                // A null country becomes an empty string, which matches no entry, so it takes the
                // fallback below.
                int index = items.IndexOf(Utilities.OnNull(countryValue, "").ToLower());

                // A missing name (IndexOf returns -1) is replaced by the default country's
                // position.
                if (index < 0 || index >= items.Count())
                {
                    index = items.IndexOf(CountrySpinnerListener.DefaultCountry.ToLower());
                }

                return index;
            }

            public string GetIndexValue(int index)
            {
                return (string) spinner.GetItemAtPosition(index);
            }
        }

        public ShippingRequestView(Context context) : base(context)
        {
            this.SetupView();
            this.spinner_listener = new CountrySpinnerListener()
            {
                valueCallback = this,
                context = context,
                spinner = this.spinner_country
            };
            // Attached only now, once the listener exists and holds the spinner found in
            // SetupView.
            this.spinner_country.OnItemSelectedListener = this.spinner_listener;
        }

        public void Bind(ShippingRequestPayload model)
        {
            this.model = model;

            //Address display
            this.text_address.Text = string.IsNullOrEmpty(model.user?.contact_info?.shipping_street1) ? model.user?.contact_info?.address : model.user?.contact_info?.shipping_street1;
            this.text_address2.Text = model.user?.contact_info?.shipping_street2;
            this.text_city.Text = model.user?.contact_info?.shipping_city;
            this.text_state.Text = model.user?.contact_info?.shipping_state;
            this.text_zipcode.Text = string.IsNullOrEmpty(model.user?.contact_info?.shipping_zip) ? model.user?.contact_info?.zipcode : model.user?.contact_info?.shipping_zip;

            // A null or unknown country selects the default country through GetValueIndex.
            this.spinner_listener.SetCountry(model.user?.contact_info?.country);

            //Generic prompt text
            if (this.model.has_valid_address)
            {
                this.text_prompt.Text = $"This project requires shipping.\n\nPlease verify that your provided address is correct.";
            }
            else
            {
                this.text_prompt.Text = $"This project requires shipping.\n\nPlease provide an address below.";

                // Focus moves to the first address field only when the payload reports no valid
                // address.
                this.text_address.RequestFocus();
            }
        }

        public void OnSpinnerValueChanged(string newValue)
        {
            // Case-insensitive. Canada gets free text for postal codes that mix letters and
            // digits, and every other country gets numeric entry.
            if (newValue.ToLower() == "canada")
            {
                this.text_zipcode.InputType = global::Android.Text.InputTypes.ClassText;
            }
            else
            {
                this.text_zipcode.InputType = global::Android.Text.InputTypes.NumberFlagSigned;
            }
        }

        private void SetupView()
        {
            //Setup
            var inflator = (LayoutInflater)this.Context.GetSystemService(Context.LayoutInflaterService);
            this.view = inflator.Inflate(Resource.Layout.view_generic_address_form, this, true);

            //Setup references
            this.text_prompt = FindViewById<TextView>(Resource.Id.text_prompt);
            this.text_address = FindViewById<EditText>(Resource.Id.text_address);
            this.text_address2 = FindViewById<EditText>(Resource.Id.text_address2);
            this.text_city = FindViewById<EditText>(Resource.Id.text_city);
            this.text_state = FindViewById<EditText>(Resource.Id.text_state);
            this.text_zipcode = FindViewById<EditText>(Resource.Id.text_zipcode);
            this.spinner_country = FindViewById<Spinner>(Resource.Id.spinner_country);

            //Spinner
            this.spinner_country.OnItemSelectedListener = this.spinner_listener;
        }
    }
}
