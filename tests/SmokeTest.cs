using Xunit;
namespace callisto.tests
{
    public class SmokeTest { [Fact] public void Runs() { Assert.True(true); } }
}
