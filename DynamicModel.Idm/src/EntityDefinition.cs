/*
 * Describes one entity to generate: the interface its class implements, plus optional further
 * interfaces the same class also implements.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace DynamicModel.Idm;

[DebuggerDisplay("{MainInterface.Name}")]
public class EntityDefinition
{

    public EntityDefinition(
        System.Type mainInterface
    )
    {
        MainInterface = mainInterface;
    }

    public System.Type MainInterface { get; set; }

    public ICollection<System.Type>? AdditionalInterfaces { get; set; }
}
