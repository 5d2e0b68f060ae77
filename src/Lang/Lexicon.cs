using System.Globalization;
using System.Reflection;
using System.Text;

namespace Core.Lang;

/// <summary>
/// The company's words for its concepts (what it calls an order, a location, an item) and for
/// the fields of each concept, looked up by the codes in Concepts and Fields. No table of the
/// device databases holds the server's terminology, so Build fills the lexicon with the English
/// default of every code: the concepts below, and for each field code the words of its constant
/// name in Fields (ItemsFieldParLevel gives "Par Level"), with the few names that read badly that
/// way written out. An unknown code reads as its own words, never as an empty text.
/// </summary>
public static class Lexicon
{
    private static readonly object locker = new object();
    private static Dictionary<string, (string Singular, string Plural)> _concepts;
    private static Dictionary<string, string> _fields;
    private static Dictionary<string, string> _shortFields;

    private static readonly Dictionary<string, (string Singular, string Plural)> DefaultConcepts = new()
    {
        [Concepts.PurchasingConcept] = ("Purchasing", "Purchasing"),
        [Concepts.ReceivingConcept] = ("Receiving", "Receiving"),
        [Concepts.InventoryConcept] = ("Inventory", "Inventory"),
        [Concepts.DeliveryConcept] = ("Delivery", "Deliveries"),
        [Concepts.ReceiptsConcept] = ("Receipt", "Receipts"),
        [Concepts.OrdersConcept] = ("Order", "Orders"),
        [Concepts.AddressConcept] = ("Address", "Addresses"),
        [Concepts.WorkOrderConcept] = ("Work Order", "Work Orders"),
        [Concepts.CustomersConcept] = ("Customer", "Customers"),
        [Concepts.PurchaseOrderConcept] = ("Purchase Order", "Purchase Orders"),
        [Concepts.CustomerOrderConcept] = ("Customer Order", "Customer Orders"),
        [Concepts.TransferOrderConcept] = ("Transfer Order", "Transfer Orders"),
        [Concepts.ClientConcept] = ("Client", "Clients"),
        [Concepts.CycleCountConcept] = ("Cycle Count", "Cycle Counts"),
        [Concepts.ItemsConcept] = ("Item", "Items"),
        [Concepts.SuppliersConcept] = ("Supplier", "Suppliers"),
        [Concepts.WarehouseConcept] = ("Warehouse", "Warehouses"),
        [Concepts.WarehouseTransferConcept] = ("Warehouse Transfer", "Warehouse Transfers"),
        [Concepts.LocationConcept] = ("Location", "Locations"),
        [Concepts.ShipmentConcept] = ("Shipment", "Shipments"),
        [Concepts.ReorderItemsConcept] = ("Reorder Item", "Reorder Items"),
    };

    /// <summary>
    /// Field names whose constant name does not read as English on its own.
    /// </summary>
    private static readonly Dictionary<string, string> FieldNameOverrides = new()
    {
        [Fields.ItemsFieldSKU] = "SKU",
        [Fields.ItemsFieldUPCEAN] = "UPC/EAN",
        [Fields.ItemsFieldUOM] = "UOM",
        [Fields.ItemsFieldPerishDate] = "Expiry Date",
        [Fields.ItemsFieldSerialNo] = "Serial Number",
        [Fields.ItemsFieldLotNo] = "Lot Number",
        [Fields.ItemsFieldRRP] = "RRP",
        [Fields.ItemsFieldUserfiled6] = "Userfield 6",
        [Fields.CycleCountFieldNumber] = "Count Number",
        [Fields.CylceCountFieldExpected] = "Expected",
        [Fields.CycleCountFieldViewedBy] = "Reviewed By",
        [Fields.TransferOrderFieldTransferNo] = "Transfer No",
        [Fields.PurchaseOrderFieldPONum] = "PO Number",
        [Fields.PurchaseOrderFieldDirectAccess] = "Direct Address",
        [Fields.WorkOrderFieldWONUM] = "WO Number",
        [Fields.WorkOrderFieldQtyBuilt] = "Qty Built",
    };

    /// <summary>
    /// The short forms used where space is tight (list headers, "Lot No: 123" lines). A field
    /// without one is short enough as it is.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultShortFieldNames = new()
    {
        [Fields.ItemsFieldSerialNo] = "Serial No",
        [Fields.ItemsFieldLotNo] = "Lot No",
        [Fields.ItemsFieldPerishDate] = "Exp",
        [Fields.CycleCountFieldNumber] = "No.",
        [Fields.CycleCountFieldDateStarted] = "Started",
        [Fields.CycleCountFieldDateCompleted] = "Completed",
        [Fields.PurchaseOrderFieldPONum] = "PO No",
        [Fields.TransferOrderFieldTransferNo] = "TO No",
    };

    /// <summary>
    /// Loads the terminology. Called after login and after each database sync.
    /// </summary>
    public static void Build()
    {
        var concepts = new Dictionary<string, (string Singular, string Plural)>(DefaultConcepts, StringComparer.OrdinalIgnoreCase);
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var shortFields = new Dictionary<string, string>(DefaultShortFieldNames, StringComparer.OrdinalIgnoreCase);

        foreach (var constant in typeof(Fields).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (!constant.IsLiteral || constant.GetRawConstantValue() is not string code || fields.ContainsKey(code))
            {
                continue;
            }
            fields[code] = FieldNameOverrides.TryGetValue(code, out var name)
                ? name
                : FieldWordsFromConstantName(constant.Name);
        }

        lock (locker)
        {
            _concepts = concepts;
            _fields = fields;
            _shortFields = shortFields;
        }
    }

    /// <summary>
    /// The word for a concept, e.g. GetConcept("CYCLECOUNT") is "Cycle Counts" and
    /// GetConcept("CYCLECOUNT", false) is "Cycle Count"; upperCase gives "CYCLE COUNTS".
    /// </summary>
    public static string GetConcept(string conceptCode, bool plural = true, bool upperCase = false)
    {
        EnsureBuilt();

        string word;
        lock (locker)
        {
            word = conceptCode != null && _concepts.TryGetValue(conceptCode, out var names)
                ? (plural ? names.Plural : names.Singular)
                : WordsFromCode(conceptCode);
        }
        return upperCase ? word.ToUpper(CultureInfo.CurrentCulture) : word;
    }

    /// <summary>
    /// The name of a field of a concept, e.g. GetField("ITEMMASTER", "IMFLOTNO") is "Lot Number"
    /// and GetField("ITEMMASTER", "IMFLOTNO", true) its short form "Lot No".
    /// </summary>
    public static string GetField(string conceptCode, string fieldCode, bool shortName = false)
    {
        EnsureBuilt();

        lock (locker)
        {
            if (fieldCode == null)
            {
                return string.Empty;
            }
            if (shortName && _shortFields.TryGetValue(fieldCode, out var shortForm))
            {
                return shortForm;
            }
            return _fields.TryGetValue(fieldCode, out var known) ? known : WordsFromCode(fieldCode);
        }
    }

    private static void EnsureBuilt()
    {
        if (_concepts == null || _fields == null || _shortFields == null)
        {
            Build();
        }
    }

    /// <summary>
    /// "ItemsFieldParLevel" gives "Par Level": the words after "Field", split where a capital
    /// follows a small letter or a digit.
    /// </summary>
    private static string FieldWordsFromConstantName(string constantName)
    {
        var index = constantName.IndexOf("Field", StringComparison.Ordinal);
        var rest = index >= 0 ? constantName.Substring(index + "Field".Length) : constantName;
        if (rest.Length == 0)
        {
            rest = constantName.Substring(0, Math.Max(index, 0));
        }

        var words = new StringBuilder();
        for (var i = 0; i < rest.Length; i++)
        {
            var c = rest[i];
            if (i > 0 && char.IsUpper(c) && (char.IsLower(rest[i - 1]) || char.IsDigit(rest[i - 1])))
            {
                words.Append(' ');
            }
            else if (i > 0 && char.IsDigit(c) && char.IsLetter(rest[i - 1]))
            {
                words.Append(' ');
            }
            words.Append(c);
        }
        return words.ToString();
    }

    /// <summary>
    /// An unknown code such as "SOMECODE" or "SOME_CODE" reads as "Somecode" / "Some Code".
    /// </summary>
    private static string WordsFromCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }
        var words = code.Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(w.ToLowerInvariant()));
        return string.Join(" ", words);
    }
}
