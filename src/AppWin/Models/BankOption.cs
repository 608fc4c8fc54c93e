/*
 * One bank of the settings bank picker: its name and its VietQR BIN.
 */
namespace AppWin.Models;

public record BankOption(string Name, string Bin);
