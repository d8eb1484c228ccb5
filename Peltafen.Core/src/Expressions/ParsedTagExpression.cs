using Peltafen.Core.Tags;

namespace Peltafen.Core.Expressions;

/// <summary>
/// Tag reference node printed as its name; ResolvedTagName stays null until assigned from outside.
/// </summary>
public class ParsedTagExpression : ParsedExpression
{
	public ParsedTagExpression(string name)
	{
		Name = name;
	}

	public string Name { get; }
	public override string ToString()
	{
		return Name;
	}

	public TagName ResolvedTagName { get; set; } = null!;
}
