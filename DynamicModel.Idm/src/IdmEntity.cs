/*
 * Marker attribute that applies only to interfaces and carries no data.
 */
using System.Diagnostics.CodeAnalysis;

namespace DynamicModel.Idm;

[AttributeUsage(AttributeTargets.Interface)]
public class IdmEntity : Attribute
{

}
