/*
 * Keeps the printer and bank settings in a JSON file under the user's local application data, in
 * the AppWin folder. A missing or unreadable file loads as empty settings.
 */
using System.IO;
using System.Text.Json;
using AppWin.Models;

namespace AppWin.Services;

public static class PrinterConfigService
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppWin", "printer-config.json");

    public static PrinterConfig Load()
    {
        try
        {
            return JsonSerializer.Deserialize<PrinterConfig>(File.ReadAllText(FilePath)) ?? new PrinterConfig();
        }
        catch
        {
            return new PrinterConfig();
        }
    }

    public static void Save(PrinterConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(config));
    }
}
