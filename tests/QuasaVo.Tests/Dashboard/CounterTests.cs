/*
 * Renders the Counter page with the host's services and checks that two clicks on its button show
 * a count of 2.
 */
using Bunit;
using QuasaVo.Dashboard.Components.Pages;

namespace QuasaVo.Tests.Dashboard;

[Collection(nameof(DataDirectory))]
public class CounterTests
{
    [Fact]
    public void Counter_button_counts()
    {
        using var ctx = new DashboardContext();
        var page = ctx.Render<Counter>();

        page.Find("button").Click();
        page.Find("button").Click();

        Assert.Equal("Current count: 2", page.Find("p[role=status]").TextContent);
    }
}
