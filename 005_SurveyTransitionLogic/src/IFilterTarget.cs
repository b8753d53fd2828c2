/*
 * Declares a filter target's product, read-only product id, and category.
 */
using Survey.Helper;
 
 
 

namespace Survey.TransitionLogic
{
    public interface IFilterTarget
    {
        string product { get; set; }
        string product_id { get; }
        string category { get; set; }
    }
}
