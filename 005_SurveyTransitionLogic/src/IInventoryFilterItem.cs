/*
 * Declares an inventory item's id, store identifier, store number and brand, all settable.
 */
using Survey.Helper;
 
 
 

namespace Survey.TransitionLogic
{
    public interface IInventoryFilterItem
    {
        string _id { get; set; }
        string store_identifier { get; set; }
        int store_number { get; set; }
        string brand { get; set; }

    }
}
