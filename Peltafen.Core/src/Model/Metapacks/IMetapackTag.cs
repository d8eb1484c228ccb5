/*
 * Entity linking one target name to the array of tags it carries.
 */
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Metapacks;

[IdmEntity]
public interface IMetapackTag
{
    string[] Tags { get; set; }
    string Target { get; set; }
}
