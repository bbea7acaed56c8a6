namespace DorveFen.Tests;

public class Fumaca
{
    [Fact]
    public void WinFormsCarrega() => Assert.NotNull(typeof(System.Windows.Forms.Form).Assembly);
}
