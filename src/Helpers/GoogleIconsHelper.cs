namespace Core.Helpers
{
    /// <summary>
    /// Tells whether a text is one Material (Google) icon glyph. The icon font puts its glyphs in
    /// Unicode's Private Use Area, where no ordinary text character lives.
    /// </summary>
    public static class GoogleIconsHelper
    {
        public static bool IsValidIconGlyph(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            var trimmed = text.Trim();
            if (trimmed.Length == 1)
            {
                return IsPrivateUse(trimmed[0]);
            }

            // Supplementary private-use planes (U+F0000 and up) take a surrogate pair.
            if (trimmed.Length == 2 && char.IsSurrogatePair(trimmed[0], trimmed[1]))
            {
                var codePoint = char.ConvertToUtf32(trimmed[0], trimmed[1]);
                return codePoint >= 0xF0000 && codePoint <= 0x10FFFD;
            }

            return false;
        }

        private static bool IsPrivateUse(char c)
        {
            return c >= '\uE000' && c <= '\uF8FF';
        }
    }
}
