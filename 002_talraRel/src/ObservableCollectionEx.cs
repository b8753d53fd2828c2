using System.Collections.ObjectModel;

namespace talraRel
{
    /// <summary>
    /// The inventory item list; Json.NET and Utilities.Clone fill it through Add.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
    }
}
