/*
 * Defines string constants for portrait and landscape variants, refresh, status and download
 * notices. Nearly every value equals its constant's name; the exceptions are the six download
 * notices, which hold sentences, and CylceContent, which holds different wording. Being const, a
 * changed value reaches other assemblies only after they rebuild.
 */
namespace Core;

public static class Message
{
    public const string ReceivePortrait = "ReceivePortrait";
    public const string ReceiveLandscape = "ReceiveLandscape";

    public const string PickListPortrait = "PickListPortrait";
    public const string PickListLandscape = "PickListLandscape";

    public const string PickItemListPortrait = "PickItemListPortrait";
    public const string PickItemListLandscape = "PickItemListLandscape";

    public const string PickCOSerialButtonStatus = "PickCOSerialButtonStatus";
    public const string PickTOSerialButtonStatus = "PickTOSerialButtonStatus";

    public const string CycleListPortrait = "CycleListPortrait";
    public const string CycleListLandscape = "CycleListLandscape";

    public const string CycleDataListReload = "CycleDataListReload";
    public const string CycleDataShowCheckbox = "CycleDataShowCheckbox";
    public const string CycleDataHideCheckbox = "CycleDataHideCheckbox";
    public const string CycleDataItemSelected = "CycleDataItemSelected";
    public const string CycleDataItemHeaderChanged = "CycleDataItemHeaderChanged";

    /// <summary>
    /// Name and value differ here, so code that matches on a literal must use the value, not the
    /// constant name.
    /// </summary>
    public const string CylceContent = "SetCycleCountContent";

    public const string LockPortraitMode = "LockPortraitMode";
    public const string LockLandscapeMode = "LockLandscapeMode";
    public const string UnlockRotation = "UnlockRotation";

    // Inventory
    public const string InventoryListLandscape = "InventoryListLandscape";
    public const string InventoryListPortrait = "InventoryListPortrait";

    public const string ServerChanged = "ServerChanged";
    public const string RefreshReceivePage = "RefreshReceivePage";
    public const string RefreshPickPage = "RefreshPickPage";

    public const string ReceiveWOPOMissingSupplier = "ReceiveWOPOMissingSupplier";
    public const string ReceiveWOPOUpdateGeneralLocation = "ReceiveWOPOUpdateGeneralLocation";
    public const string ReceiveWOPOSerialButtonStatus = "ReceiveWOPOSerialButtonStatus";

    public const string ForceUnfocus = "ForceUnfocus";
    public const string ShowSupplierPicker = "ShowSupplierPicker";
    public const string UpdateWarehouseOnHomePage = "UpdateWarehouseOnHomePage";
    public const string UpdateStockAdjustementItem = "UpdateStockAdjustementItem";

    /// <summary>
    /// These six values are plain sentences rather than copies of the constant names. Code
    /// comparing them must match the full text, spaces and case included.
    /// </summary>
    public const string RefDownloadStarted = "Reference database download started";
    public const string RefDownloadCompleted = "Reference database download completed";

    public const string InvDownloadStarted = "Inventory download started";
    public const string InvDownloadCompleted = "Inventory download completed";

    public const string CoreDownloadStarted = "Core download started";
    public const string CoreDownloadCompleted = "Core download completed";
}
