using System;

namespace DynamicModel.Idm.PropertyImplementers {
    /// <summary>
    /// Per-property state that outlives emission and is wired to the finished type.
    /// </summary>
    public interface IPropertyImplementation {
        /// <summary>Called once the implementing type is created.</summary>
        void InitializeType(Type resultType, Func<Type, bool, Type> implementationResolver);
    }
}
