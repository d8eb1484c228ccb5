// Stand-in for Caliburn.Micro's ViewAware: a notifying base; a ReactiveObject so ReactiveUI's [Reactive] generator works in subclasses.
using ReactiveUI;

namespace Caliburn.Micro;

public class ViewAware : ReactiveObject
{
}
