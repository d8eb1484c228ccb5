/*
 * Reuses the collection property implementation for properties whose generic definition is checked
 * against IDictionary<,>.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace DynamicModel.Idm.PropertyImplementers {
    public class DictionaryPropertyImplementer : CollectionPropertyImplementerBase {
        public override Type CollectionInterfaceType { get; } = typeof(IDictionary<,>);
        public DictionaryPropertyImplementer(ModelImplementer modelImplementer) : base(modelImplementer) { }
	}
}
