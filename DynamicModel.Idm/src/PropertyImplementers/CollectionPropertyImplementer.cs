/*
 * Supplies the collection property implementation for properties whose generic definition is
 * checked against ICollection<>.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace DynamicModel.Idm.PropertyImplementers {
    public class CollectionPropertyImplementer : CollectionPropertyImplementerBase {
        public override Type CollectionInterfaceType { get; } = typeof(ICollection<>);
        public CollectionPropertyImplementer(ModelImplementer modelImplementer) : base(modelImplementer) { }
    }
}
