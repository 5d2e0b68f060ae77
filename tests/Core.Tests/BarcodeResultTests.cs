/*
 * Tests BarcodeResult.Parse. Typed barcodes are read into an upper-case type and a numeric id
 * whatever separator or case they use. Plain codes and null are expected to come back untyped.
 */
using Core.Models;

namespace Core.Tests;

public class BarcodeResultTests
{
    [Theory]
    [InlineData("sp-123", "SP", 123)]
    [InlineData("RCP+999", "RCP", 999)]
    [InlineData("PO/K42", "PO", 42)]
    public void TypedBarcodesGiveTheirTypeAndId(string raw, string type, int id)
    {
        var result = BarcodeResult.Parse(raw);

        Assert.True(result.IsTypedBarcode);
        Assert.Equal(type, result.Type);
        Assert.Equal(id, result.Id);
        // The normalized id always joins type and id with a hyphen, so "RCP+999" gives "RCP-999"
        // and "sp-123" gives "SP-123".
        Assert.Equal($"{type}-{id}", result.GetNormalizedId());
    }

    [Theory]
    [InlineData("012345678905")]
    [InlineData("AB-99999999999")]
    [InlineData(null)]
    public void PlainBarcodesAreNotTyped(string raw)
    {
        var result = BarcodeResult.Parse(raw);

        Assert.False(result.IsTypedBarcode);
        // A null input is expected to normalize to an empty string, and any other plain code to
        // itself unchanged.
        Assert.Equal(raw ?? string.Empty, result.GetNormalizedId());
    }
}
