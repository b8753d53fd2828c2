/*
 * A routing effect that resolves at runtime to the platform effect registered under the given
 * name.
 */
using Xamarin.Forms;

namespace talraRel
{
	public class ShadowEffect : RoutingEffect
	{
		public ShadowEffect() : base("iSurvey.ShadowEffect")
		{
		}
	}
}
