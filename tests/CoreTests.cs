using System.IO;
using Xunit;

public class CoreTests
{
    [Fact]
    public void SaveAndLoadKeepsPagesAndObjects()
    {
        var d = new Doc();
        var t = new TextObj { Text = "Ciao", X = 10, Y = 20, W = 100, H = 30 };
        d.AssignIds(t); d.Pages[0].Items.Add(t);
        var path = Path.Combine(Path.GetTempPath(), "core_" + System.Guid.NewGuid() + ".ndz");
        d.Save(path);
        var back = Doc.Load(path);
        Assert.Equal("Ciao", ((TextObj)back.Pages[0].Items[0]).Text);
    }
}
