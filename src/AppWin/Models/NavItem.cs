/*
 * One module of the left menu: its key and its label.
 */
namespace AppWin.Models;

public record NavItem(string Key, string Label);
