using System;
using System.Text.RegularExpressions;

namespace Core.Models
{
    public class BarcodeResult
    {
        /// <summary>The upper-cased barcode type prefix.</summary>
        public string? Type { get; set; }

        /// <summary>The numeric ID extracted from a typed barcode, or null for untyped barcodes.</summary>
        public int? Id { get; set; }

        /// <summary>True when the barcode has a type prefix and a valid numeric ID.</summary>
        public bool IsTypedBarcode => Type != null && Id.HasValue;

        /// <summary>
        /// Parses a raw barcode string into a structured BarcodeResult.
        /// Recognises formats like "SP-12345", "RCP+999", "PO-1".
        /// Strings that don't match the pattern are returned as untyped (Type/Id null).
        /// </summary>
        public static BarcodeResult Parse(string barcode)
        {
            // "/K" becomes "+" first, so "SP/K12" parses like "SP+12". A null input becomes the
            // empty string, so RawValue is never null.
            barcode = barcode?.Replace("/K", "+") ?? string.Empty;

            var result = new BarcodeResult { RawValue = barcode };

            if (string.IsNullOrWhiteSpace(barcode))
                return result;

            // Match: one or more letters, then a '-' or '+', then one or more digits
            var match = Regex.Match(barcode, @"^([A-Za-z]+)[+\-](\d+)$");
            if (match.Success)
            {
                result.Type = match.Groups[1].Value.ToUpperInvariant();
                // A digit run beyond int range fails TryParse and leaves Id null with Type still
                // set, so IsTypedBarcode is false. For example, "AB-99999999999" yields Type "AB"
                // and no Id.
                if (int.TryParse(match.Groups[2].Value, out var id))
                    result.Id = id;
            }

            return result;
        }

        /// <summary>Returns true when the barcode carries the expected prefix type (case-insensitive).</summary>
        public bool IsType(string expectedType)
            => Type?.Equals(expectedType, StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>Returns the normalized "TYPE-ID" string if typed, otherwise the raw value.</summary>
        public string GetNormalizedId()
            => IsTypedBarcode ? $"{Type}-{Id}" : RawValue;

        public string RawValue { get; set; } = string.Empty;
    }
}
