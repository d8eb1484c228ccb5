/*
 * Declares IdmEntity-tagged settings shapes: a collection of expanded folder strings, and
 * registered folders that each pair a display name with a path name.
 */
using System.Collections.Generic;
using DynamicModel.Idm;

namespace Peltafen.AvaloniaApp.Screens.Browser;

[IdmEntity]
public interface IBrowserSettings
{
    ICollection<string> ExpandedFolders { get; set; }

    ICollection<IRegisteredFolder> RegisteredFolders { get; set; }
}

[IdmEntity]
public interface IRegisteredFolder
{
    string DisplayName { get; set; }

    string PathName { get; set; }
}
