/*
 * Serves each UI text as a static string property whose getter looks its own name up in the
 * embedded resource on every read. A change to Culture therefore affects the next read, but not a
 * string a page has already copied or stored. All reads go through Get, which shares one lazily
 * built ResourceManager and the settable Culture, so nothing has to be called first. The key
 * fallback only covers a key missing from the resource. If the resource itself cannot be found
 * under the base name, ResourceManager throws MissingManifestResourceException instead of falling
 * back.
 */
using System.Globalization;
using System.Resources;

namespace Core.ZenLocalization
{
    /// <summary>
    /// The app's texts, read from the embedded ZenStrings resource (ZenStrings.resx holds the
    /// English text of each key). A key missing from the resource reads as the key itself, so a
    /// screen never shows an empty label.
    /// </summary>
    public static class ZenStrings
    {
        /// <summary>
        /// Built on first use by the ResourceManager getter and never reset. It doesn't need
        /// rebuilding when Culture changes, because the culture is passed with each lookup rather
        /// than held by the manager.
        /// </summary>
        private static ResourceManager _resourceManager;

        /// <summary>
        /// The base name is the embedded resource's manifest name (root namespace, folder and file
        /// name), not a file path, so moving ZenStrings.resx or changing the root namespace means
        /// changing this string. The ??= is not locked: two first readers on different threads may
        /// each build a manager, and only one is kept. Both read the same resource, so the race
        /// costs only an extra object.
        /// </summary>
        public static ResourceManager ResourceManager =>
            _resourceManager ??= new ResourceManager("Core.ZenLocalization.ZenStrings", typeof(ZenStrings).Assembly);

        /// <summary>
        /// The culture texts are read for; null means the current UI culture.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        private static string Get(string key)
        {
            // With a null Culture, GetString uses CurrentUICulture. It walks the fallback chain
            // (for example fr-CA, then fr, then the neutral English strings) before giving null,
            // so the key itself comes back only when no culture in the chain has the entry. An
            // empty string stored in the resource is returned as is, because ?? replaces only
            // null.
            return ResourceManager.GetString(key, Culture) ?? key;
        }

        /// <summary>
        /// nameof makes the lookup key equal to the property name. Renaming a property therefore
        /// changes the key it reads, and the .resx entry must be renamed with it or the screen
        /// shows the bare new name.
        /// </summary>
        public static string ActiveRequests => Get(nameof(ActiveRequests));
        public static string AddNewCycleCount => Get(nameof(AddNewCycleCount));
        public static string AdjustExpectedValueForSku => Get(nameof(AdjustExpectedValueForSku));
        public static string AlloAppName => Get(nameof(AlloAppName));
        public static string AlreadyClaimedMessageCO => Get(nameof(AlreadyClaimedMessageCO));
        public static string AreYouSureHeader => Get(nameof(AreYouSureHeader));
        public static string Auto => Get(nameof(Auto));
        public static string AvailableCycleCounts => Get(nameof(AvailableCycleCounts));
        public static string CameraOptional => Get(nameof(CameraOptional));
        public static string CameraPermissionBody => Get(nameof(CameraPermissionBody));
        public static string Cancel => Get(nameof(Cancel));
        public static string CancelWarehouseTransferRequestBody => Get(nameof(CancelWarehouseTransferRequestBody));
        public static string CancelWarehouseTransferRequestHeader => Get(nameof(CancelWarehouseTransferRequestHeader));
        public static string Claim => Get(nameof(Claim));
        public static string ConfirmLogout => Get(nameof(ConfirmLogout));
        public static string ConfirmPick => Get(nameof(ConfirmPick));
        public static string ConnectionError => Get(nameof(ConnectionError));
        public static string CycleCountEnterCount => Get(nameof(CycleCountEnterCount));
        public static string CycleCountHadNoLocationsWithItems => Get(nameof(CycleCountHadNoLocationsWithItems));
        public static string Description => Get(nameof(Description));
        public static string DisableBarcodeScanner => Get(nameof(DisableBarcodeScanner));
        public static string DisableOneToOneScanning => Get(nameof(DisableOneToOneScanning));
        public static string Edit => Get(nameof(Edit));
        public static string EnableBarcodeScanner => Get(nameof(EnableBarcodeScanner));
        public static string EnableOneToOneScanning => Get(nameof(EnableOneToOneScanning));
        public static string EnterOrScan => Get(nameof(EnterOrScan));
        public static string ErrorDownloadCoreDatabase => Get(nameof(ErrorDownloadCoreDatabase));
        public static string ErrorDownloadInventoryDatabase => Get(nameof(ErrorDownloadInventoryDatabase));
        /// <summary>
        /// The lookup key is this exact property name, letter for letter, so the .resx entry must
        /// carry the same spelling.
        /// </summary>
        public static string ErrorDownloadRefernceDatabase => Get(nameof(ErrorDownloadRefernceDatabase));
        public static string ErrorProcessInventoryData => Get(nameof(ErrorProcessInventoryData));
        public static string Exp => Get(nameof(Exp));
        public static string ExpectedDeliveries => Get(nameof(ExpectedDeliveries));
        public static string FailedToScan => Get(nameof(FailedToScan));
        public static string LocationNotFound => Get(nameof(LocationNotFound));
        public static string Logout => Get(nameof(Logout));
        public static string LogoutBodySSO => Get(nameof(LogoutBodySSO));
        public static string LotNumber => Get(nameof(LotNumber));
        public static string Manually => Get(nameof(Manually));
        public static string MissingFieldsBody => Get(nameof(MissingFieldsBody));
        public static string MissingFieldsHeader => Get(nameof(MissingFieldsHeader));
        public static string MoveAll => Get(nameof(MoveAll));
        public static string Next => Get(nameof(Next));
        public static string No => Get(nameof(No));
        public static string NoCycleCountsInProgress => Get(nameof(NoCycleCountsInProgress));
        public static string NotesWithColon => Get(nameof(NotesWithColon));
        public static string NoTransfersInProgress => Get(nameof(NoTransfersInProgress));
        public static string OfflineCurrentPageToRootBody => Get(nameof(OfflineCurrentPageToRootBody));
        public static string OfflineCurrentPageToRootHeader => Get(nameof(OfflineCurrentPageToRootHeader));
        public static string Ok => Get(nameof(Ok));
        public static string Orders => Get(nameof(Orders));
        public static string OrdersReadyToPick => Get(nameof(OrdersReadyToPick));
        public static string Origin => Get(nameof(Origin));
        public static string PartialOrderCompletedMessage => Get(nameof(PartialOrderCompletedMessage));
        public static string PermissionDenied => Get(nameof(PermissionDenied));
        public static string PermissionDeniedHeader => Get(nameof(PermissionDeniedHeader));
        public static string Pick => Get(nameof(Pick));
        public static string Picking => Get(nameof(Picking));
        public static string Previous => Get(nameof(Previous));
        public static string QuickReceiveHeader => Get(nameof(QuickReceiveHeader));
        public static string QuickSync => Get(nameof(QuickSync));
        public static string Receive => Get(nameof(Receive));
        public static string Receiving => Get(nameof(Receiving));
        public static string ReceivingFrom => Get(nameof(ReceivingFrom));
        public static string Request => Get(nameof(Request));
        public static string RequestTransfer => Get(nameof(RequestTransfer));
        public static string RequestWarehouseTransfer => Get(nameof(RequestWarehouseTransfer));
        public static string RequiredBy => Get(nameof(RequiredBy));
        public static string Save => Get(nameof(Save));
        public static string ScanOrSearchItems => Get(nameof(ScanOrSearchItems));
        public static string ScanOrSearchLocation => Get(nameof(ScanOrSearchLocation));
        public static string SearchBy => Get(nameof(SearchBy));
        public static string SearchScanObject => Get(nameof(SearchScanObject));
        public static string SelectOneValidLocationForCycleCount => Get(nameof(SelectOneValidLocationForCycleCount));
        public static string SelectReplenishmentOption => Get(nameof(SelectReplenishmentOption));
        public static string SelectWarehouse => Get(nameof(SelectWarehouse));
        public static string SerialNoWithColonAndTrailingSpace => Get(nameof(SerialNoWithColonAndTrailingSpace));
        public static string SerialNumber => Get(nameof(SerialNumber));
        public static string Settings => Get(nameof(Settings));
        /// <summary>
        /// ResourceManager matches keys case-sensitively unless IgnoreCase is set, and it isn't set
        /// here. Keys such as SKU and UOM must therefore have the same casing in the resource, or
        /// the key text is shown.
        /// </summary>
        public static string SKU => Get(nameof(SKU));
        public static string Submit => Get(nameof(Submit));
        public static string SyncDatabase => Get(nameof(SyncDatabase));
        public static string TransferOrder => Get(nameof(TransferOrder));
        public static string TransferOrderRequestErrorBody => Get(nameof(TransferOrderRequestErrorBody));
        public static string TransferOrderRequestErrorHeader => Get(nameof(TransferOrderRequestErrorHeader));
        public static string UOM => Get(nameof(UOM));
        public static string ViewInventory => Get(nameof(ViewInventory));
        public static string WithoutPO => Get(nameof(WithoutPO));
        public static string Yes => Get(nameof(Yes));
        public static string ZenAppName => Get(nameof(ZenAppName));
    }
}
