/*
 * Entity holding the list of tag entries read from one file.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Metapacks;

[IdmEntity]
public interface IMetapackTagCollection
{
    IList<IMetapackTag> Tags { get; set; }
}
