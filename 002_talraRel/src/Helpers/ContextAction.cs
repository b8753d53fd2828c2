/*
 * Generic base for menu actions over a context object. Subclasses decide availability and perform
 * the action, returning a bool. Virtual members supply display defaults: empty info text, black
 * and grey colours, and true for selectable and preferrable.
 */
using System.Threading.Tasks;

using Survey.Helper;

using Xamarin.Forms;

namespace talraRel.Helpers
{
	public abstract class ContextAction<T>
	{
		public abstract bool IsActionAvailable(T context);

		public abstract Task<bool> OnActionSelected(T context, ContentPage page);

		public string action { get; set; }

		private string _action_title { get; set; }

		public string action_title
		{
			// An explicitly set title lets the displayed label differ from action, as
			// ActionContinueDisabledUpload does; OnNullOrEmpty receives action as its alternative.
			get => _action_title.OnNullOrEmpty(action);
			set => _action_title = value;
		}

		public string action_subtitle { get; set; }

		public virtual bool is_action_selectable => true;

		public virtual bool is_action_preferrable => true;

		public virtual string alert_prefix => string.Empty;

		public virtual Color InfoTextColor(T context) => UI.Black;

		public virtual string InfoText(T context) => string.Empty;

		public virtual Color InfoAccentTextColor(T context) => UI.PlaceholderGrey;

		public virtual string InfoAccentText(T context) => string.Empty;
	}
}
