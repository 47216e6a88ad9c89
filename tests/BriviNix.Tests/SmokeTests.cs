namespace BriviNix.Tests;

public class SmokeTests
{
    [Fact]
    public void Opens()
    {
        var path = Ui.TempFile("a.cs", "class A\n{\n}\n");
        var form = Ui.Open(path);
        try
        {
            var text = Ui.StatusText(form);
            Assert.Contains("C#", text);
            Assert.Contains("UTF-8", text);
            Assert.Contains("LF", text);
            Assert.Equal("class A\n{\n}\n", Ui.Run(() => Ui.Current(form).Editor.Text));
            Ui.Type(Ui.Current(form), "x");
            var seen = Ui.Answering(() => Ui.Menu(form, "File", "Close").PerformClick(), Ui.Click("No"));
            Assert.Single(seen);
            Assert.Contains("Save changes", seen[0]);
        }
        finally { Ui.Dispose(form); }
    }
}
