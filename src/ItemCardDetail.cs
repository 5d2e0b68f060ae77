/*
 * Holds references to the parts of one item card, namely two images, labels for item fields and a
 * rectangle, so code can reach each part by name.
 */
using Core.Elements;
using Microsoft.Maui.Controls.Shapes;

namespace Core;
public class ItemCardDetail
{
    public Image ItemCardImage { get; set; }
    public Image Checkmark { get; set; }

    public ItemCardLabel Location { get; set; }
    public ItemCardLabel Qty { get; set; }
    public ItemCardLabel Sku   { get; set; }
    public ItemCardLabel Description { get; set; }
    public ItemCardLabel Expiration { get; set; }
    public ItemCardLabel Lot { get; set; }
    public ItemCardLabel Serial { get; set; }
    public ItemCardLabel Uom { get; set; }
    /// <summary>
    /// This is the MAUI shape from Microsoft.Maui.Controls.Shapes, not a geometry struct.
    /// </summary>
    public Rectangle OpacityBox { get; set; }
}
