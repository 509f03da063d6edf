using Uno.UI.Hosting;

namespace AFOQTTBASPrep
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // On Linux these folders may not exist yet, and GetFolderPath then answers "" (a path
            // relative to the working folder) to every service that keeps data in them.
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

            var host = UnoPlatformHostBuilder.Create()
                .App(() => new App())
                // Uno's OpenGL presenter blits each frame to the window with the scissor test that
                // Skia's last clipped draw left on, so only that element reaches the screen (the
                // lesson review stopped drawing at larger text sizes); the software backend presents
                // whole frames.
                .UseX11(x11 => x11.ForceRenderingBackend(X11RenderingBackend.Software))
                .Build();
            host.Run();
        }
    }
}
