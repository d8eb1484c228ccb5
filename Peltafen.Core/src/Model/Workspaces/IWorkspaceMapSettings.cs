/*
 * Root entity of a workspace's map settings, aggregating seven sub-entities: renderer, slicer,
 * block filter, highlight, stylesheet, data pack and isometric settings. It extends
 * INotifyPropertyChanged, so observers can follow the replacement of any of these parts.
 */
using DynamicModel.Idm;
using Peltafen.Core.Model.Workspaces.Highlight;

namespace Peltafen.Core.Model.Workspaces;

[IdmEntity]
public interface IWorkspaceMapSettings : System.ComponentModel.INotifyPropertyChanged
{
    public IRendererSettings RendererSettings { get; set; }
    public ISlicerSettings SlicerSettings { get; set; }
    public IBlockFilterSettings BlockFilterSettings { get; set; }
    public IHighlightSettings HighlightSettings { get; set; }
    public IStylesheetSettings StylesheetSettings { get; set; }
    public IDataPackSettings DataPackSettings { get; set; }
    public IIsometricSettings IsometricSettings { get; set; }
}
