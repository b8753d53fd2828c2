/*
 * Holds an HTML string; BadgeModel and OrderSheetModel add nothing but distinct type names.
 */
namespace talraRel
{
    public class BadgeModel : SimpleHtmlWrapper
    {
        
    }

    public class OrderSheetModel : SimpleHtmlWrapper
    {

    }

    public class SimpleHtmlWrapper
    {
        public string html { get; set; }
    }
}
