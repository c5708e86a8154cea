using Talrelix.Core.Models;
using Talrelix.Core.Services;

namespace Talrelix.Core.Tests;

public sealed class NativeActionOutputGeneratorTests
{
    [Fact]
    public void GuidActionProducesAGuid()
    {
        var output = NativeActionOutputGenerator.Generate(new RewriteAction { Type = RewriteActionType.Guid });
        Assert.True(Guid.TryParse(output, out _));
    }
}
