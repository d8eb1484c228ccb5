// Stand-in for Caliburn.Micro's BindableCollection<T> / IObservableCollection<T>: an observable list.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Caliburn.Micro;

public interface IObservableCollection<T> : IList<T>, INotifyCollectionChanged, INotifyPropertyChanged
{
}

public class BindableCollection<T> : ObservableCollection<T>, IObservableCollection<T>
{
}
