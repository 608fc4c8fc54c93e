/*
 * Printer and bank settings kept on disk between runs.
 */
namespace AppWin.Models;

public class PrinterConfig
{
    /// <summary>
    /// The change hooks of the view model's printer and bank properties call SavePrinterConfig, so
    /// each edit is written to disk.
    /// </summary>
    public string? InvoicePrinter { get; set; }
    public string? KitchenPrinter { get; set; }
    public string? BankName { get; set; }
    /// <summary>
    /// Picking a bank option with a BIN sets the view model's BankBin and BankName; a changed BIN
    /// then runs SyncSelectedBankOption.
    /// </summary>
    public string? BankBin { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankAccountName { get; set; }
    public string? PaymentNoteTemplate { get; set; }
    public string? MomoAccountNumber { get; set; }
    public string? MomoPhoneSuffix { get; set; }
}
