using System;
using Xunit;
public class PatcherTests
{
    [Fact]
    public void Probe()
    {
        Console.WriteLine("base=" + AppContext.BaseDirectory);
        AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", "/tmp/xx/");
        Console.WriteLine("base2=" + AppContext.BaseDirectory);
        Assert.Equal("/tmp/xx/", AppContext.BaseDirectory);
    }
}
