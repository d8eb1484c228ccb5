/*
 * Holds the entity definitions that ModelImplementer turns into classes.
 */
using System.Collections.Generic;

namespace DynamicModel.Idm;

public class ModelDefinition
{


    public ICollection<EntityDefinition> EntityDefinitions { get; set; } = new List<EntityDefinition>();

}
