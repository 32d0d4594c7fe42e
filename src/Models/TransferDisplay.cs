/*
 * Formats byte counts as short sizes for display.
 */
namespace Drametia.Models;

internal static class TransferDisplay
{
    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int index = 0;

        // The value is divided by 1024 until it drops below 1024 or reaches TB. For example, 1536
        // gives "1.5 KB" and 500 gives "500 B".
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0
            ? $"{value:0} {units[index]}"
            : $"{value:0.#} {units[index]}";
    }
}
