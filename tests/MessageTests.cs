using gray_messages.@global;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests;

public class MessageTests
{
    [Fact]
    public void JsonCarriesFieldsAndFullTypeName()
    {
        // ToString yields JSON carrying the full type name under "type".
        var json = JObject.Parse(new stop() { name = "alpha" }.ToString());
        Assert.Equal("gray_messages.global.stop", (string)json["type"]);
        Assert.Equal("alpha", (string)json["name"]);
    }

    [Fact]
    public void StatusLetsErrorsOutrankWarnings()
    {
        var some = new List<string> { "x" };
        // Null and empty lists both count as none, giving Good.
        Assert.Equal(report.status.Good, new report() { errors = new List<string>(), warnings = null }.GetStatus());
        Assert.Equal(report.status.Warnings, new report() { errors = null, warnings = some }.GetStatus());
        Assert.Equal(report.status.Errors, new report() { errors = some, warnings = some }.GetStatus());
    }
}
