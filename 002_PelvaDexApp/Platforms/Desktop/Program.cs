using Uno.UI.Hosting;

namespace PelvaDex.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        PelvaDex.App.Stubs.NetworkLevelExtension.Register();
        PelvaDex.App.Stubs.VlcMediaEngine.Register();

        UnoPlatformHostBuilder.Create()
            .App(() => new App())
            .UseX11()
            .UseLinuxFrameBuffer()
            .Build()
            .Run();
    }
}
