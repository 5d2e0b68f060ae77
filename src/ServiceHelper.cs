namespace Core
{
    /// <summary>
    /// Gives code that is not built by the DI container (App, toolbar menus, pages made with new)
    /// the app's service provider. MauiProgram.CreateMauiApp sets Services.
    /// </summary>
    public static class ServiceHelper
    {
        public static IServiceProvider Services { get; set; }
    }
}
