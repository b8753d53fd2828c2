/*
 * Base class that raises PropertyChanged for a named property, doing nothing when there are no
 * subscribers.
 */
using System.ComponentModel;

namespace talraRel
{
    public class NotifyPropertyChangedHelper : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
