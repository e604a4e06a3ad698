using Uno.UI.Hosting;

namespace PelvaDex.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        PelvaDex.App.Stubs.NetworkLevelExtension.Register();
        PelvaDex.App.Stubs.VlcMediaEngine.Register();
        // Uno's Skia renderer repaints only the regions it records as changed, and a collapsed template
        // part (the offline banner's) records none, so the window keeps showing it: repaint in full.
        Environment.SetEnvironmentVariable("UNO_FORCE_FULL_REPAINT", "1");

        UnoPlatformHostBuilder.Create()
            .App(() => new App())
            .UseX11()
            .UseLinuxFrameBuffer()
            .Build()
            .Run();
    }
}
