/*
 * Collects field key strings as public const members, grouped under the comment headers. Each
 * value is a fixed uppercase code that is not derived from the constant's name. Any matching
 * against stored or received text therefore depends on the exact value, and code should reference
 * the constants rather than retype the strings. Being const, the values are compiled into every
 * assembly that uses them, so a change takes effect there only after a rebuild. Three values,
 * ITEMMASTER, WAREHOUSE and LOCATION, are shared with Concepts.
 */
namespace Core.Lang;

public static class Fields
{
    //Shipment
    public const string ShipmentFieldCarrier = "SHFCARRIER";
    public const string ShipmentFieldService = "SHFSERVICE";
    public const string ShipmentFieldTrackingNo = "SHFTNO";

    //WorkOrder
    public const string WorkOrderFieldProjectNo = "WOFPROJECTNO";
    /// <summary>
    /// The extra spaces before each = only align the column. The values themselves contain no
    /// padding, so a comparison must not trim or pad them.
    /// </summary>
    public const string WorkOrderFieldWONUM     = "WOFWONUM";
    public const string WorkOrderFieldQty       = "WOFQTY";
    public const string WorkOrderFieldQtyBuilt  = "WOFQTYBUILT";

    //Customer
    public const string CustomerFieldTitle = "CFTITLE";
    public const string CustomerFieldName = "CFNAME";
    public const string CustomerFieldSurname = "CFSURNAME";
    public const string CustomerFieldEmailAddress = "CFEMAIL";
    public const string CustomerFieldPhone = "CFPHONE";
    public const string CustomerFieldAccountNumber = "CFACCOUNT";
    public const string CustomerFieldCompanyName = "CFCOMPANY";
    public const string CustomerFieldFax = "CFFAX";
    public const string CustomerFieldMobile = "CFMOBILE";

    //Address
    public const string AddressFieldAddress = "AFADDRESS";
    /// <summary>
    /// From here on, most address values start with CF, like the customer group; only AFADDRESS and
    /// AFCODE start with AF. The names do not predict the codes, so check the value before matching
    /// on a lead.
    /// </summary>
    public const string AddressFieldCity = "CFCITY";
    public const string AddressFieldState = "CFSTATE";
    public const string AddressFieldCountry = "CFCOUNTRY";
    public const string AddressFieldZip = "CFZIP";
    public const string AddressFieldShipping = "CFSHIPPING";
    public const string AddressFieldBilling = "CFBILLING";
    public const string AddressFieldCode = "AFCODE";

    //Delivery
    public const string DeliveryFieldReceiptNo      = "DFRECEIPTNO";
    /// <summary>
    /// DFRECEIPTNO is the start of DFRECEIPTNOTES, so a prefix or contains test on the first would
    /// also hit the second. Compare whole strings.
    /// </summary>
    public const string DeliveryFieldReceiptNotes   = "DFRECEIPTNOTES";
    public const string DeliveryFieldReceive        = "DFRECEIVE";
    public const string DeliveryFieldReceiptLoc     = "DFRECEIPTLOC";

    //Po
    public const string PurchaseOrderFieldPONum         = "POFPONUM";
    /// <summary>
    /// Any lookup must match this value letter for letter as written, not a form rebuilt from the
    /// constant name.
    /// </summary>
    public const string PurchaseOrderFieldRequiredBy    = "POFREQURIEBY";
    public const string PurchaseOrderFieldShipMethod    = "POFSHIPMETHOD";
    public const string PurchaseOrderFieldDirectAccess  = "POFDIRADDR";
    public const string PurchaseOrderFieldTerms         = "POFTERMS";
    public const string PurchaseOrderFieldProjectNo     = "POFPROJECTNO";
    public const string PurchaseOrderFieldContact       = "POFCONTACT";
    public const string PurchaseOrderFieldCompany       = "POFCOMPANY";
    public const string PurchaseOrderFieldUserfield1    = "POFUSERFIELD1"; 
    public const string PurchaseOrderFieldUserfield2    = "POFUSERFIELD2";
    public const string PurchaseOrderFieldUserfield3    = "POFUSERFIELD3";
    public const string PurchaseOrderFieldMyList1       = "POFMYLIST1";
    public const string PurchaseOrderFieldMyList2       = "POFMYLIST2";
    public const string PurchaseOrderFieldNotes         = "POFNOTES";
    public const string PurchaseOrderFieldDropShip      = "POFDROPSHIP";
    public const string PurchaseOrderFieldQty           = "POFQTY";

    //Cor
    public const string CustomerOrderFieldSource                = "COFSOURCE";
    public const string CustomerOrderFieldExtOrderNo            = "COFEXTORDERNO";
    public const string CustomerOrderFieldOrderNo               = "COFORDERNO";
    public const string CustomerOrderFieldProjectNo             = "COFPROJECTNO";
    public const string CustomerOrderFieldOrderDiscount         = "COFORDERDISCOUNT";
    public const string CustomerOrderFieldItemDiscount          = "COFITEMDISCOUNT";
    public const string CustomerOrderFieldUserfield1            = "COFUSERFIELD1";
    public const string CustomerOrderFieldUserfield2            = "COFUSERFIELD2";
    public const string CustomerOrderFieldUserfield3            = "COFUSERFIELD3";
    public const string CustomerOrderFieldMyList1               = "COFMYLIST1";
    public const string CustomerOrderFieldMyList2               = "COFMYLIST2";
    public const string CustomerOrderFieldPlacedOn              = "COFORDERPLACEDON";
    public const string CustomerOrderFieldOnHold                = "COFORDERONHOLD";
    public const string CustomerOrderFieldHoldUntil             = "COFORDERHOLDUNTIL";
    public const string CustomerOrderFieldCompletedOn           = "COFORDERCOMPLETEDON";
    public const string CustomerOrderFieldAlreadyShipped        = "COFORDERSHIPPED";
    public const string CustomerOrderFieldShipVia               = "COFSHIPVIA";
    /// <summary>
    /// COFSHIPVIA, the value just above, is the start of this value. Only a whole-string comparison
    /// keeps the two apart.
    /// </summary>
    public const string CustomerOrderFieldShipViaConfirm        = "COFSHIPVIACONFIRM";
    /// <summary>
    /// This value and the last three in the group start with CO rather than COF, so a test on the
    /// COF lead skips all four.
    /// </summary>
    public const string CustomerOrderFieldDryIceWeight          = "CODRYICEWEIGHT";
    public const string CustomerOrderFieldShipFrom              = "COFSHIPFROM";
    public const string CustomerOrderFieldOrderTotal            = "COFORDERTOTAL";
    public const string CustomerOrderFieldBuyerPaidShipping     = "COFBUYERPAIDSHIPPING";
    public const string CustomerOrderFieldShipNotes             = "COFSHIPNOTES";
    public const string CustomerOrderFieldNoteFromCustomer      = "COFNOTESFROMCUSTOMER";
    public const string CustomerOrderFieldAllocateUrl           = "COALLOCURL";
    public const string CustomerOrderFieldNotificationEmail     = "CONOTIFICATIONEMAIL";
    public const string CustomerOrderFieldPackageField          = "COPACKAGESKU";

    //To
    public const string TransferOrderFieldDeliverTo = "TOFDELIVERTO";
    public const string TransferOrderFieldDeliverFrom = "TOFDELIVERFROM";
    /// <summary>
    /// This value and the next three start with COF, the lead used by the customer order group, so
    /// the lead alone does not show which group a key belongs to.
    /// </summary>
    public const string TransferOrderFieldTransferNo  = "COFTRANSFERNO";
    public const string TransferOrderFieldRequireBy   = "COFREQDBY";
    public const string TransferOrderFieldShipVia     = "COFSHIPVIA";
    public const string TransferOrderFieldNotes       = "COFNOTES";
    public const string TransferOrderFieldQuantity    = "TOFQTY";

    //Client
    public const string ClientFieldName = "CLFNAME";
    public const string ClientFieldEmail = "CLFEMAIL";
    public const string ClientFieldPhone = "CLFPHONE";
    public const string ClientFieldFax = "CLFFAX";
    public const string ClientFieldContact = "CLFCONTACT";
    public const string ClientFieldCode = "CLFCODE";

    //CycleCount
    public const string CycleCountFieldNumber = "CCFNUMBER";
    public const string CycleCountFieldDateStarted = "CCFDATESTARTED";
    public const string CycleCountFieldDateCompleted = "CCFDATECOMPLETED";
    public const string CycleCountFieldAnomaly = "CCFANOMALY";
    public const string CycleCountFieldCountedBy = "CCFCOUNTEDBY";
    public const string CycleCountFieldOpenedBy = "CCFOPENEDBY";
    public const string CycleCountFieldCompletedBy = "CCFCOMPLETEDBY";
    /// <summary>
    /// Name and value use different words, so a search by the name's wording will not find the
    /// stored code.
    /// </summary>
    public const string CycleCountFieldViewedBy = "CCFREVIEWEDBY";
    public const string CycleCountFieldAccuracy = "CCFACCURACY";
    public const string CycleCountFieldDamaged = "CCFDAMAGED";
    public const string CylceCountFieldExpected = "CCFEXPECTED";
    public const string CycleCountFieldFound = "CCFFOUND";
    public const string CycleCountFieldMissing = "CCFMISSING";

    //Items
    public const string ItemsField = "ITEMMASTER";
    /// <summary>
    /// The group opens with ItemsField, whose value matches Concepts.ItemsConcept and lacks the IMF
    /// lead that the rest share.
    /// </summary>
    public const string ItemsFieldSKU = "IMFSKU";
    public const string ItemsFieldUPCEAN = "IMFUPCEAN";
    public const string ItemsFieldDescription = "IMFDESCRIPTION";
    public const string ItemsFieldManufacturerWebsite = "IMFMFCWEBSITE";
    public const string ItemsFieldVendorCode = "IMFVENDORCODE";
    public const string ItemsFieldCategory = "IMFCATEGORY";
    public const string ItemsFieldUOM = "IMFUOM";
    public const string ItemsFieldDefaultCost = "IMFDEFCOST"; 
    public const string ItemsFieldUnitCost = "IMFUNITCOST";
    public const string ItemsFieldWeight = "IMFWEIGHT";
    public const string ItemsFieldEconOrder = "IMFECONORDER";
    public const string ItemsFieldLeadTime = "IMFLEADTIME";
    public const string ItemsFieldKit = "IMFKIT";
    public const string ItemsFieldFinishedGoods = "IMFFINISHED";
    public const string ItemsFieldRawMaterial = "IMFRAWMAT";
    public const string ItemsFieldNonInventory = "IMFNONINV";
    public const string ItemsFieldSerializable = "IMFSERIALIZE";
    public const string ItemsFieldSerialNo = "IMFSERIALNO";
    public const string ItemsFieldPerishable = "IMFPERISHABLE";
    public const string ItemsFieldPerishDate = "IMFPERISHDATE";
    public const string ItemsFieldTrackLot = "IMFTRACKLOT";
    public const string ItemsFieldLotNo = "IMFLOTNO";
    public const string ItemsFieldActive = "IMFACTIVE";
    public const string ItemsFieldSalesPrice = "IMFPRICE";
    public const string ItemsFieldSalesName = "IMFSALESNAME";
    public const string ItemsFieldSalesDescription = "IMFSALESDESC";
    public const string ItemsFieldUserfield1 = "IMFUSERFIELD1";
    public const string ItemsFieldUserfield2 = "IMFUSERFIELD2";
    public const string ItemsFieldUserfield3 = "IMFUSERFIELD3";
    public const string ItemsFieldUserfield4 = "IMFUSERFIELD4";
    public const string ItemsFieldUserfield5 = "IMFUSERFIELD5";
    /// <summary>
    /// Referencing code must use this constant's name exactly as spelled, even though it differs
    /// from its five numbered siblings. The value continues their numbered series.
    /// </summary>
    public const string ItemsFieldUserfiled6 = "IMFUSERFIELD6";
    public const string ItemsFieldNotes = "IMFNOTES";
    public const string ItemsFieldOrderLimit = "IMFORDERLIMIT";
    public const string ItemsFieldReorderLvl = "IMFREORDER";
    public const string ItemsFieldParLevel = "IMFPARLEVEL";
    public const string ItemsFieldRRP = "IMFRRP";
    public const string ItemsFieldComponentOf = "IMFCOMPONENTOF";
    public const string ItemsFieldBillOfMaterial = "IMFBILLOFMAT";
    public const string ItemsFieldComponent = "IMFCOMPONENT";
    public const string ItemsFieldQty = "IMFQTY";

    //Suppliers
    public const string SuppliersField = "SF";
    public const string SuppliersFieldName = "SFNAME";
    public const string SuppliersFieldOfficePhone = "SFOFFICEPHONE";
    public const string SuppliersFieldOfficeFax = "SFOFFICEFAX";
    public const string SuppliersFieldWebsite = "SFWEBSITE";
    public const string SuppliersFieldAccountInformation = "SFACCOUNTINFO";
    /// <summary>
    /// This value starts with AF, the lead of AFADDRESS and AFCODE in the address group, not SF
    /// like the rest of the supplier group.
    /// </summary>
    public const string SuppliersFieldAccountNo = "AFACCOUNTNO";
    public const string SuppliersFieldAccountTerms = "SFACCOUNTTERMS";
    public const string SuppliersFieldMainContact = "SFMAINCONTACT";
    public const string SuppliersFieldMainName = "SFMAINNAME";
    public const string SuppliersFieldMainEmail = "SFMAINEMAIL";
    public const string SuppliersFieldAlternativeContact = "SFALTCONTACT";
    public const string SuppliersFieldAltName = "SFALTNAME";
    public const string SuppliersFieldAltEmail = "SFALTEMAIL";

    //Warehouses
    public const string WarehouseField = "WAREHOUSE";
    /// <summary>
    /// WarehouseField holds the same string as Concepts.WarehouseConcept, and LocationField the
    /// same as Concepts.LocationConcept, so keys taken from either class compare equal.
    /// </summary>
    public const string WarehouseFieldName = "WHFNAME";
    public const string WarehouseFieldPhone = "WHFPHONE";
    public const string WarehouseFieldTimezone = "WHFTIMEZONE";

    //Locations
    public const string LocationField = "LOCATION";
    public const string LocationFieldCode = "LFCODE";
    /// <summary>
    /// This is the only value in the class with an underscore. It begins with the LocationFieldCode
    /// value, so prefix matching on LFCODE hits both keys.
    /// </summary>
    public const string LocationFieldParentCode = "LFCODE_PARENT";
    public const string LocationFieldName = "LFNAME";
    public const string LocationFieldDescription = "LFDESC";
    public const string LocationFieldDefault = "LFDEFAULT";
    public const string LocationFieldGoodsIn = "LFGOODSIN";
    public const string LocationFieldGoodsOut = "LFGOODSOUT";
} 
