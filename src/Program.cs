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
                .UseX11()
                .Build();
            host.Run();
        }
    }
}
