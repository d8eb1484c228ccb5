/*
 * Defines a marker attribute that carries no data and can be placed only on interfaces.
 */
using System;

namespace DynamicModel.Idm
{
    [AttributeUsage(AttributeTargets.Interface)]
    public class IdmEntityAttribute : Attribute
    {
        public IdmEntityAttribute() : base() { }
    }
}
