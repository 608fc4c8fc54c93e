/*
 * Keeps the order form's remembered cart notes in a JSON file under the user's local application
 * data, in the AppWin folder. A missing or unreadable file loads as an empty list.
 */
using System.IO;
using System.Text.Json;

namespace AppWin.Services;

public static class NoteSuggestionService
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppWin", "note-suggestions.json");

    public static List<string> Load()
    {
        try
        {
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    public static void Save(IEnumerable<string> notes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(notes.ToList()));
    }
}
