/*
 * Gives subclasses one method that raises PropertyChanged for a named property.
 */
using System.ComponentModel;

namespace ValsaVex.Framework
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            // Copying to a local keeps the null check and the call on the same delegate.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
