/*
 * Formats counts compactly: 9,999 shows as "9,999", 12,345 as "12.3K", 150,000 as "150K" and
 * 25,000,000 as "25M". Negative values fall through unabbreviated.
 */
namespace Core.Helpers;

public static class NumberHelper
{
    public static string KiloFormat(double value)
    {
        if (value >= 100000000) return (value / 1000000D).ToString("#,0M");
        if (value >= 10000000) return (value / 1000000D).ToString("0.#") + "M";
        if (value >= 100000) return (value / 1000D).ToString("#,0K");
        if (value >= 10000)
        {
            return (value / 1000D).ToString("0.#") + "K";
        }

        return value.ToString("#,0");
    }
}
