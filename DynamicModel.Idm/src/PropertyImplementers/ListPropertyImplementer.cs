using System;
using System.Collections.Generic;

namespace DynamicModel.Idm.PropertyImplementers {
    /// <summary>
    /// Targets properties whose type is built from IList&lt;&gt;.
    /// </summary>
    public class ListPropertyImplementer : CollectionPropertyImplementerBase {
        public override Type CollectionInterfaceType { get; } = typeof(IList<>);
        public ListPropertyImplementer(ModelImplementer modelImplementer) : base(modelImplementer) { }
    }
}
