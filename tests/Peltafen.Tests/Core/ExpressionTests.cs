using Peltafen.Core.Expressions;

namespace Peltafen.Tests.Core;

public class ExpressionTests
{
    [Theory]
    [InlineData("minecraft:stone)", "Invalid token \")\"")]
    [InlineData("(minecraft:stone, minecraft:dirt", "Invalid token \"\"")]
    public void MalformedExpressionIsRejectedWithItsToken(string text, string message)
    {
        var error = Assert.Throws<InvalidTokenException>(() => ExpressionParser.Parse(text.AsMemory(), "minecraft"));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void CommaBindsLooserThanJuxtaposition()
    {
        var expression = ExpressionParser.Parse("stone, *_ore [lit:true]".AsMemory(), "minecraft");
        var or = Assert.IsType<ParsedLogicalOrOperation>(expression);
        Assert.IsType<ParsedNameExpression>(or.Left);
        var and = Assert.IsType<ParsedLogicalAndOperation>(or.Right);
        Assert.IsType<ParsedPropsExpression>(and.Right);
    }
}
