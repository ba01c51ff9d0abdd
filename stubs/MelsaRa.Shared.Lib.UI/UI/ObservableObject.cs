// Stand-in for the maker's shared library (MelsaRa.Shared.Lib.UI): the base of the program's view models.
using System.ComponentModel;

namespace MelsaRa.Shared.Lib.UI.MVVM
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
