/*
 * Checks that note suggestions and printer settings survive a save and load as JSON under a
 * per-test data folder and come back empty or default when the file is missing or unreadable. It
 * also checks that backend times are read and written as Vietnam wall-clock time. The constructor
 * redirects XDG_DATA_HOME and Dispose restores it and deletes the folder, so each test starts with
 * no files.
 */
using System.Text.Json;
using AppWin.Models;
using AppWin.Services;

namespace AppWin.Tests;

/// <summary>
/// The two services write under the user's local application data; on Linux that folder follows
/// XDG_DATA_HOME, which is pointed at a fresh folder so no real settings are touched.
/// </summary>
public class ServiceTests : IDisposable
{
    private readonly string dataHome = Directory.CreateTempSubdirectory("appwin-data-").FullName;
    /// <summary>
    /// Kept so Dispose can put back whatever value the process had before, leaving other tests
    /// unaffected.
    /// </summary>
    private readonly string? previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public ServiceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        // Recursive because the saves create an AppWin subfolder holding the JSON files.
        Directory.Delete(dataHome, recursive: true);
    }

    [Fact]
    public void NoteSuggestions_AreKeptBetweenRuns_AndAMissingOrBrokenFileLoadsEmpty()
    {
        // The fresh folder has no file yet, so this covers the missing-file case.
        Assert.Empty(NoteSuggestionService.Load());

        NoteSuggestionService.Save(new[] { "ít đá", "không hành" });
        Assert.Equal(new[] { "ít đá", "không hành" }, NoteSuggestionService.Load());
        Assert.True(File.Exists(Path.Combine(dataHome, "AppWin", "note-suggestions.json")));

        // Malformed text over the saved file must load as empty rather than throw.
        File.WriteAllText(Path.Combine(dataHome, "AppWin", "note-suggestions.json"), "{ not json");
        Assert.Empty(NoteSuggestionService.Load());
    }

    [Fact]
    public void PrinterConfig_IsKeptBetweenRuns_AndABrokenFileLoadsDefaults()
    {
        Assert.Null(PrinterConfigService.Load().BankBin);

        PrinterConfigService.Save(new PrinterConfig
        {
            InvoicePrinter = "Quầy",
            KitchenPrinter = "Bếp",
            BankBin = "970436",
            BankAccountNumber = "0123456789",
            PaymentNoteTemplate = "HD {order_id}"
        });
        var loaded = PrinterConfigService.Load();
        Assert.Equal("Quầy", loaded.InvoicePrinter);
        Assert.Equal("Bếp", loaded.KitchenPrinter);
        Assert.Equal("970436", loaded.BankBin);
        Assert.Equal("0123456789", loaded.BankAccountNumber);
        Assert.Equal("HD {order_id}", loaded.PaymentNoteTemplate);

        // "[]" parses as JSON but is an array, not a settings object, so the test expects defaults
        // with no printer set.
        File.WriteAllText(Path.Combine(dataHome, "AppWin", "printer-config.json"), "[]");
        Assert.Null(PrinterConfigService.Load().InvoicePrinter);
    }
}

public class VietnamDateTimeJsonConverterTests
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new VietnamDateTimeJsonConverter(), new NullableVietnamDateTimeJsonConverter() }
    };

    [Fact]
    public void BackendTimes_ReadAsVietnamWallClock_WhateverTheirOffset()
    {
        // 17:30Z plus seven hours is 00:30 on the next day, the same instant as 00:30+07:00, so
        // both fields read as 2025-03-02 00:30.
        var order = JsonSerializer.Deserialize<Order>(
            """{"created_at":"2025-03-01T17:30:00Z","updated_at":"2025-03-02T00:30:00+07:00"}""", Options)!;
        Assert.Equal(new DateTime(2025, 3, 2, 0, 30, 0), order.created_at);
        Assert.Equal(new DateTime(2025, 3, 2, 0, 30, 0), order.updated_at);

        var log = JsonSerializer.Deserialize<OrderLogAction>("""{"created_at":null}""", Options)!;
        Assert.Null(log.created_at);
    }

    [Fact]
    public void VietnamTimes_AreWrittenWithTheirOffset()
    {
        // A DateTime with no offset is treated as Vietnam time and written with +07:00.
        var json = JsonSerializer.Serialize(new OrderLogAction { created_at = new DateTime(2025, 3, 2, 0, 30, 0) }, Options);
        Assert.Contains("\"created_at\":\"2025-03-02T00:30:00+07:00\"", json);
    }
}
