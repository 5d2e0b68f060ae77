namespace Core.Elements
{
    /// <summary>
    /// What an item card shows: picture, check mark, texts and an optional tinted overlay. A null
    /// or blank text hides its label on the card.
    /// </summary>
    public class ItemCardDetailData
    {
        public ImageSource ItemCardImage { get; set; }
        public ImageSource Checkmark { get; set; }
        public string Sku { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The quantity text, or a single icon glyph (drawn in the icon font) in its place.
        /// </summary>
        public string Qty { get; set; }
        public string Location { get; set; }
        public string Lot { get; set; }
        public string Expiration { get; set; }
        public string Serial { get; set; }
        public string ParLevel { get; set; }
        public string Uom { get; set; }
        public bool ShowOpacityOverlay { get; set; }
        public double OverlayOpacity { get; set; }

        /// <summary>
        /// Null means the card's own background colour.
        /// </summary>
        public Color OverlayColor { get; set; }
    }
}
