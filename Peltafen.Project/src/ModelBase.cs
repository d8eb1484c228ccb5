using ReactiveUI;

namespace Peltafen.Project;

// Base type of the model classes that DynamicModel.Idm generates: its notification hook raises PropertyChanged.
public class ModelBase : ReactiveObject
{
    /// <summary>
    /// The name is passed through as given. Nothing checks that such a property exists.
    /// </summary>
    public void NotifyOfPropertyChange(string propertyName) => this.RaisePropertyChanged(propertyName);
}
