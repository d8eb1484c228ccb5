/*
 * An identified gradient built from a collection of steps.
 */
using System.Collections.Generic;
using DynamicModel.Idm;

namespace Peltafen.Core.Model.Stylesheets;

[IdmEntity]
public interface IStylesheetGradient : IStylesheetEntity
{
    ICollection<IStylesheetGradientStep> Steps { set; get; }
}
