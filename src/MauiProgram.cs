/*
 * Builds the MAUI host and fills its dependency-injection container: one navigation service, then
 * the services, view models and pages of each feature. When a page is resolved, the container
 * builds the whole chain of constructor arguments, so any type a constructor asks for must be
 * registered here or resolution fails. After Build, the service provider is stored in
 * ServiceHelper before the app is returned.
 */
using Core.SimpleViews.CycleCount;
using Core.SimpleViews.CycleCount.Services;
using Core.SimpleViews.Dashboard.Services;
using Core.SimpleViews.Dashboard.ViewModels;
using Core.SimpleViews.Dashboard.Views;
using Core.SimpleViews.Inventory.Services;
using Core.SimpleViews.Inventory.ViewModels;
using Core.SimpleViews.Inventory.Views;
using Core.SimpleViews.Modals.ChangeWarehouse;
using Core.SimpleViews.MoveInventory;
using Core.SimpleViews.Navigation;
using Core.SimpleViews.Picking.Services;
using Core.SimpleViews.Picking.ViewModels;
using Core.SimpleViews.Picking.Views;
using Core.SimpleViews.Receiving.Services;
using Core.SimpleViews.Receiving.ViewModels;
using Core.SimpleViews.Receiving.Views;
using Core.SimpleViews.RequestTransferOrder;
using Core.SimpleViews.RequestTransferOrder.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Core
{
    /// <summary>
    /// Builds the app. Every page takes its view model, and every view model its services, through
    /// the constructor, so each of them is registered here. Pages and view models are transient (a
    /// fresh one for each visit).
    /// </summary>
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            // Registers App as the application type; it is created later, when the host asks for
            // it.
            builder.UseMauiApp<App>();

            // The registrations below can be in any order, since the container reads them only at
            // Build.
            var services = builder.Services;

            // Navigation
            services.AddSingleton<INavigationService, NavigationService>();

            // Dashboard
            services.AddSingleton<IDashboardService, DashboardService>();
            // Services registered as singletons are shared by every view model that asks for them,
            // so any state they keep outlives the transient pages and view models.
            services.AddTransient<DashboardViewModel>();
            services.AddTransient<DashboardPage>();

            // Change warehouse modal
            services.AddSingleton<IChangeWarehouseService, ChangeWarehouseService>();
            services.AddTransient<ChangeWarehouseViewModel>();
            services.AddTransient<ChangeWarehouseModal>();

            // Receiving
            services.AddSingleton<IReceivableService, ReceivingService>();
            services.AddSingleton<IReceivableDetailService, ReceivableDetailService>();
            services.AddSingleton<IReceiveWithoutPO, ReceiveWithoutPOService>();
            services.AddTransient<ReceivablesViewModel>();
            services.AddTransient<ReceivePage>();
            services.AddTransient<ReceiveDetailViewModel>();
            // Each page pairs with its own view model, and both are transient, so opening a detail
            // page twice gives two independent instances.
            services.AddTransient<ReceiveDetailsPage>();
            services.AddTransient<ReceiveWithoutPOViewModel>();
            services.AddTransient<ReceiveWithoutPOPage>();

            // Picking
            services.AddSingleton<IPickingService, PickingService>();
            services.AddSingleton<IPickItemService, PickItemService>();
            services.AddTransient<PickingViewModel>();
            services.AddTransient<PickingPage>();
            services.AddTransient<PickItemViewModel>();
            services.AddTransient<PickItemPage>();

            // Cycle counts
            services.AddSingleton<ICycleCountService, CycleCountService>();
            services.AddSingleton<ICycleCountLocationService, CycleCountLocationService>();
            services.AddSingleton<ICycleCountItemService, CycleCountItemService>();
            services.AddTransient<CycleCountViewModel>();
            services.AddTransient<CycleCountPage>();
            services.AddTransient<CycleCountLocationViewModel>();
            services.AddTransient<CycleCountLocationPage>();
            services.AddTransient<CycleCountItemViewModel>();
            services.AddTransient<CycleCountItemPage>();

            // Move inventory
            services.AddTransient<IMoveInventory, MoveInventoryService>();
            services.AddTransient<MoveInventoryViewModel>();
            services.AddTransient<MoveInventoryPage>();

            // Inventory
            services.AddSingleton<IInventoryService, InventoryService>();
            services.AddSingleton<ILocationBreakdownService, LocationBreakdownService>();
            services.AddTransient<InventoryViewModel>();
            services.AddTransient<InventoryPage>();
            services.AddTransient<LocationBreakdownViewModel>();
            services.AddTransient<InventoryLocationBreakdownPage>();

            // Transfer-order requests
            services.AddTransient<IRequestTransferOrderService, RequestTransferOrderService>();
            // Both transfer-order services are transient, unlike most feature services, so each
            // view model that resolves one gets its own instance; the same holds for
            // MoveInventoryService.
            services.AddTransient<IRequestTransferOrderDetialsService, RequestTransferOrderDetailsServices>();
            services.AddTransient<RequestTransferOrderViewModel>();
            services.AddTransient<RequestTransferOrderPage>();
            services.AddTransient<RequestTransferOrderDetailsViewModel>();
            services.AddTransient<RequestTransferOrderDetailsPage>();

            // Build fixes the registrations; nothing can be added after this line.
            var app = builder.Build();
            // App's constructor resolves the dashboard through ServiceHelper, and App is only
            // created when the host asks for the application, so this is set first.
            ServiceHelper.Services = app.Services;
            return app;
        }
    }
}
