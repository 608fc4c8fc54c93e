/*
 * Builds the payment and kitchen printouts and the settings and permission data behind the main
 * billing screen. For an order, BuildPaymentNote fills the transfer note, BuildVietQrImage turns
 * bank settings, amount and note into an EMV-style payload (BuildVietQrPayload, BuildEmvField,
 * ComputeCrc16), and BuildQrImageFromPayload renders it. BuildPaymentQrBlock then wraps the image
 * with caption lines for a FlowDocument. BuildKitchenDocument lays out a separate kitchen ticket
 * from the order items. The remaining methods load and save printer, bank and branch settings,
 * keep the bank picker in step with the stored BIN, open one settings panel at a time, and fill
 * role, user and scope choices from the API.
 */
using AppWin.Models;
using AppWin.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Threading.Tasks;
using System.Windows.Threading;
using Table = System.Windows.Documents.Table;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private string BuildPaymentNote(Order order)
    {
        // A blank stored template falls back to "HD {order_id}". Placeholders match
        // case-insensitively. For example, "HD {ORDER_ID} {amount}" with order 42 and total 150000
        // gives "HD 42 150.000", because FormatCurrency uses vi-VN grouping. Trim removes spaces
        // left at either end.
        var template = string.IsNullOrWhiteSpace(BankNoteTemplate)
            ? "HD {order_id}"
            : BankNoteTemplate;

        return template
            .Replace("{order_id}", order.order_id.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{amount}", FormatCurrency(order.total_amount), StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    private BlockUIContainer? BuildPaymentQrBlock(decimal totalAmount, string note)
    {
        // Only BIN and account number decide readiness. Name and bank name are captions only. When
        // just one of the two is filled, a warning is shown and no QR is produced. When both are
        // blank, it returns null silently so the printout simply has no payment block.
        var hasBank = !string.IsNullOrWhiteSpace(BankBin);
        var hasAccount = !string.IsNullOrWhiteSpace(BankAccountNumber);
        var bankReady = hasBank && hasAccount;
        if ((hasBank || hasAccount) && !bankReady)
        {
            ShowToast("Vui lòng nhập đầy đủ Ngân hàng (BIN) và Số tài khoản.", true);
        }

        var bankImage = bankReady ? BuildVietQrImage(totalAmount, note) : null;

        if (bankImage is null)
        {
            if (bankReady)
            {
                ShowToast("Chưa tạo được QR thanh toán. Kiểm tra cấu hình ngân hàng.", true);
            }
            return null;
        }

        var qrStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        if (bankImage is not null)
        {
            // Trimming spaces and dashes drops the separator when one side is empty. A blank name
            // with account "0123" turns " - 0123" into "0123".
            var accountLine = (BankAccountName + " - " + BankAccountNumber).Trim(' ', '-');
            qrStack.Children.Add(BuildQrStack(
                bankImage,
                "Ngân hàng",
                accountLine,
                BankName));
        }

        qrStack.Children.Add(new TextBlock
        {
            Text = "Quét QR để thanh toán",
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        });

        return new BlockUIContainer(qrStack);
    }

    /// <summary>
    /// Stacks a fixed 140x140 image, a bold title and then each caption line. Blank lines are
    /// skipped, so an empty bank name or account line leaves no gap.
    /// </summary>
    private static StackPanel BuildQrStack(BitmapImage image, string title, params string[] lines)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 4)
        };

        panel.Children.Add(new System.Windows.Controls.Image
        {
            Source = image,
            Width = 140,
            Height = 140,
            Margin = new Thickness(0, 0, 0, 2)
        });

        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center
        });

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            panel.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
        }

        return panel;
    }

    /// <summary>
    /// Wallet QR uses the same payload builder as the bank QR, but with the wallet BIN and extra
    /// subfields. It returns null unless an account number is set and at least three digits of the
    /// phone suffix can be recovered.
    /// </summary>
    private BitmapImage? BuildMomoQrImage(decimal amount, string note)
    {
        var accountNumber = NormalizeAccountNumber(MomoAccountNumber);
        if (string.IsNullOrWhiteSpace(accountNumber))
        {
            return null;
        }

        var phoneSuffix = NormalizePhoneSuffix(MomoPhoneSuffix);
        if (phoneSuffix.Length != 3)
        {
            return null;
        }

        // Amount is written as a plain integer with no separators, e.g. 125000.4 gives "125000".
        // Zero or a negative amount becomes empty, which omits the amount field and switches the
        // payload to the no-amount initiation value.
        var amountText = amount > 0
            ? amount.ToString("0", CultureInfo.InvariantCulture)
            : string.Empty;
        // Reference is a fixed prefix plus any account characters after the tenth. A 12-character
        // account "123456789012" gives "MOMOW2W12", and 10 or fewer characters give just the
        // prefix.
        var reference = BuildMomoReference(accountNumber);
        var purpose = string.IsNullOrWhiteSpace(note) ? null : note;
        var payload = BuildVietQrPayload(MomoBankBin, accountNumber, amountText, purpose, reference, phoneSuffix);

        return BuildQrImageFromPayload(payload);
    }

    /// <summary>
    /// Bank QR needs a non-blank BIN and an account number left non-empty after stripping spaces
    /// and dashes. Otherwise it returns null without a message.
    /// </summary>
    private BitmapImage? BuildVietQrImage(decimal amount, string note)
    {
        var bankBin = BankBin?.Trim();
        var accountNumber = NormalizeAccountNumber(BankAccountNumber);

        if (string.IsNullOrWhiteSpace(bankBin) || string.IsNullOrWhiteSpace(accountNumber))
        {
            return null;
        }

        var amountText = amount > 0
            ? amount.ToString("0", CultureInfo.InvariantCulture)
            : string.Empty;

        // A blank note becomes "HD", so the additional-data field is always present in bank QRs.
        // Purpose "HD" encodes as "0802HD" inside "62060802HD".
        var purpose = string.IsNullOrWhiteSpace(note) ? "HD" : note;
        var payload = BuildVietQrPayload(bankBin, accountNumber, amountText, purpose, null, null);

        var image = BuildQrImageFromPayload(payload);
        if (image is null)
        {
            ShowToast("Không tạo được QR ngân hàng.", true);
        }

        return image;
    }

    /// <summary>
    /// Encodes the payload with error-correction level M and renders it as PNG bytes with quiet
    /// zones. Any failure becomes null, with a toast unless showError is false.
    /// </summary>
    private BitmapImage? BuildQrImageFromPayload(string payload, bool showError = true)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            var pngCode = new PngByteQRCode(data);
            var bytes = pngCode.GetGraphic(QrPixelsPerModule, drawQuietZones: true);

            using var ms = new MemoryStream(bytes);
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = ms;
            // OnLoad makes EndInit decode the whole stream at once, so the MemoryStream can be
            // disposed when the method returns without breaking the image. Freeze then makes the
            // bitmap read-only and usable from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            if (showError)
            {
                ShowToast("Không tạo được QR: " + ex.Message, true);
            }
            return null;
        }
    }

    /// <summary>
    /// Concatenates top-level fields in a fixed order. Because BuildEmvField returns empty for
    /// empty values, optional fields (amount, tag 62, tag 80) simply vanish. The receiver is nested
    /// twice: BIN and account inside subfield 01, then inside tag 38 together with the GUID and
    /// service code.
    /// </summary>
    private static string BuildVietQrPayload(
        string bankBin,
        string bankNumber,
        string amount,
        string? purpose,
        string? reference,
        string? unreserved80)
    {
        var payloadFormat = BuildEmvField("00", "01");
        // The initiation value depends only on whether an amount string was given: "010211"
        // without an amount and "010212" with one.
        var poi = BuildEmvField("01", string.IsNullOrWhiteSpace(amount) ? "11" : "12");

        var guid = BuildEmvField("00", "A000000727");
        var receiver = BuildEmvField("00", bankBin) + BuildEmvField("01", bankNumber);
        var receiverInfo = BuildEmvField("01", receiver);
        var qrService = BuildEmvField("02", "QRIBFTTA");
        var mai = BuildEmvField("38", guid + receiverInfo + qrService);

        var currency = BuildEmvField("53", "704");
        var amountField = string.IsNullOrWhiteSpace(amount) ? string.Empty : BuildEmvField("54", amount);
        var countryCode = BuildEmvField("58", "VN");

        // Reference (subfield 05) and purpose (subfield 08) are each dropped when null or empty.
        // Tag 62 is emitted only if at least one survives.
        var additionalSubfields = BuildEmvField("05", reference) + BuildEmvField("08", purpose);

        var additionalData = string.IsNullOrWhiteSpace(additionalSubfields)
            ? string.Empty
            : BuildEmvField("62", additionalSubfields);

        var unreservedData = string.IsNullOrWhiteSpace(unreserved80)
            ? string.Empty
            : BuildEmvField("80", unreserved80);
        var content = payloadFormat + poi + mai + currency + amountField + countryCode + additionalData + unreservedData;
        // The checksum covers the content plus its own header "6304", which is tag 63 with length
        // 04. The four hex digits are appended afterwards, so the finished string ends with a
        // complete tag 63 field.
        var checksumInput = content + "6304";
        var checksum = ComputeCrc16(checksumInput);

        return content + "6304" + checksum;
    }

    /// <summary>
    /// Builds one tag-length-value field: two-character id, value length as two digits, then the
    /// value. Id "00" with BIN "970436" gives "0006970436". A wrong-length id, or a null or empty
    /// value, yields an empty string so the caller can concatenate without checks. The length
    /// counts UTF-16 characters.
    /// </summary>
    private static string BuildEmvField(string id, string? value)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length != 2 || string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var length = value.Length.ToString("D2", CultureInfo.InvariantCulture);
        return id + length + value;
    }

    /// <summary>
    /// CRC-16 with polynomial 0x1021 and initial value 0xFFFF over the UTF-8 bytes. Each byte is
    /// XORed into the high byte, then eight shifts follow, each XORing the polynomial when the top
    /// bit was set. The result is four uppercase hex digits, zero-padded.
    /// </summary>
    private static string ComputeCrc16(string content)
    {
        ushort crc = 0xFFFF;
        var bytes = Encoding.UTF8.GetBytes(content);
        foreach (var b in bytes)
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++)
            {
                crc = (crc & 0x8000) != 0
                    ? (ushort)((crc << 1) ^ 0x1021)
                    : (ushort)(crc << 1);
            }
        }

        return crc.ToString("X4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Removes all whitespace and dashes, so "0123-456 789" becomes "0123456789". Null or blank
    /// input gives an empty string.
    /// </summary>
    private static string NormalizeAccountNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return new string(value.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
    }

    /// <summary>
    /// Keeps digits only and returns at most the last three. "0901 234 567" gives "567". Fewer than
    /// three digits are returned as they are, and BuildMomoQrImage then rejects them.
    /// </summary>
    private static string NormalizePhoneSuffix(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.Length <= 3)
        {
            return digits;
        }

        return digits.Substring(digits.Length - 3);
    }

    private static string BuildMomoReference(string accountNumber)
    {
        if (accountNumber.Length <= 10)
        {
            return "MOMOW2W";
        }

        return "MOMOW2W" + accountNumber.Substring(10);
    }

    /// <summary>
    /// Builds a ticket with a title, sequence line, table or takeaway header, a dashed divider, a
    /// quantity/name table and a timestamp. A null item list prints an empty table. A default
    /// created_at prints the current time instead.
    /// </summary>
    private FlowDocument BuildKitchenDocument(Order order, double pageWidth)
    {
        var items = order.items ?? new List<OrderItem>();
        var time = order.created_at == default ? DateTime.Now : order.created_at;

        var pagePadding = new Thickness(12);
        // Content width is the page width minus 12 px padding on each side, but never below 200.
        // Page 300 gives 276, and page 150 still gives 200.
        var contentWidth = Math.Max(200, pageWidth - pagePadding.Left - pagePadding.Right);

        var doc = new FlowDocument
        {
            PagePadding = pagePadding,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 11
        };

        // Quantity takes 20% of the width with a 40 px floor, and the name takes the rest with a
        // 120 px floor. Width 276 gives 55.2 and 220.8. Width 200 gives 40 and 160.
        var qtyColWidth = Math.Max(40, contentWidth * 0.2);
        var nameColWidth = Math.Max(120, contentWidth - qtyColWidth);

        var title = new Paragraph
        {
            TextAlignment = TextAlignment.Center,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        title.Inlines.Add("PHIẾU IN BẾP");
        doc.Blocks.Add(title);

        var orderIdLine = new Paragraph
        {
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };
        orderIdLine.Inlines.Add(new Run($"Số thứ tự: {order.order_id}"));
        doc.Blocks.Add(orderIdLine);

        var header = new Paragraph
        {
            Margin = new Thickness(0, 2, 0, 4)
        };

        // A stored table name wins. Otherwise table_id -1 is labelled as takeaway ("Mua về"), and
        // any other id gets no table line at all.
        var tableName = !string.IsNullOrWhiteSpace(order.table_name)
            ? order.table_name
            : order.table_id == -1
                ? "Mua về"
                : string.Empty;

        if (!string.IsNullOrWhiteSpace(tableName))
        {
            header.Inlines.Add(new Run($"BÀN: {tableName}\n"));
        }

        header.Inlines.Add(new Run($"ORDER ID: {order.order_id}"));
        doc.Blocks.Add(header);

        doc.Blocks.Add(BuildKitchenDividerBlock(contentWidth));

        var table = new Table
        {
            CellSpacing = 0
        };
        table.Columns.Add(new TableColumn { Width = new GridLength(qtyColWidth, GridUnitType.Pixel) });
        table.Columns.Add(new TableColumn { Width = new GridLength(nameColWidth, GridUnitType.Pixel) });

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        headerRow.Cells.Add(BuildKitchenCell("S.lượng", bold: true, align: TextAlignment.Left));
        headerRow.Cells.Add(BuildKitchenCell("Tên hàng", bold: true, align: TextAlignment.Right));
        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        foreach (var item in items)
        {
            var row = new TableRow();
            row.Cells.Add(BuildKitchenCell(item.quantity.ToString(), align: TextAlignment.Left));
            row.Cells.Add(BuildKitchenCell(item.product_name ?? string.Empty, align: TextAlignment.Right));
            bodyGroup.Rows.Add(row);

            // A non-blank item note gets its own italic row spanning both columns, placed under
            // the item and before that item's divider.
            if (!string.IsNullOrWhiteSpace(item.note))
            {
                var note = item.note.Trim();
                var noteRow = new TableRow();
                var noteCell = BuildKitchenCell("-> " + note, align: TextAlignment.Left);
                noteCell.ColumnSpan = 2;
                noteCell.FontStyle = FontStyles.Italic;
                noteRow.Cells.Add(noteCell);
                bodyGroup.Rows.Add(noteRow);
            }

            var dividerRow = new TableRow();
            var dividerCell = new TableCell(BuildKitchenDividerBlock(contentWidth));
            dividerCell.ColumnSpan = 2;
            dividerRow.Cells.Add(dividerCell);
            bodyGroup.Rows.Add(dividerRow);
        }
        table.RowGroups.Add(bodyGroup);

        doc.Blocks.Add(table);

        var timePara = new Paragraph
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        // In these custom formats "/" and ":" are replaced by the current culture's date and time
        // separators, so the printed punctuation follows the machine's culture.
        timePara.Inlines.Add(new Run($"Ngày: {time:dd/MM/yyyy} - {time:HH:mm:ss}"));
        doc.Blocks.Add(timePara);

        return doc;
    }

    private static TableCell BuildKitchenCell(string text, bool bold = false, TextAlignment align = TextAlignment.Left)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            TextAlignment = align
        };

        if (bold)
        {
            paragraph.FontWeight = FontWeights.Bold;
        }

        return new TableCell(paragraph);
    }

    /// <summary>
    /// Draws a dashed horizontal line (2 on, 2 off) on a 2 px-high canvas of the given width. The
    /// canvas is wrapped in a BlockUIContainer so it can sit among document blocks or inside a
    /// spanning table cell.
    /// </summary>
    private static Block BuildKitchenDividerBlock(double width)
    {
        var line = new Line
        {
            X1 = 0,
            Y1 = 0,
            X2 = width,
            Y2 = 0,
            Stroke = System.Windows.Media.Brushes.Black,
            StrokeThickness = 1,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 2, 2 }
        };

        var canvas = new Canvas
        {
            Width = width,
            Height = 2
        };
        canvas.Children.Add(line);

        return new BlockUIContainer(canvas)
        {
            Margin = new Thickness(0, 4, 0, 4)
        };
    }

    /// <summary>
    /// N0 in vi-VN gives no decimals and "." as the thousands separator, so 1234567 becomes
    /// "1.234.567".
    /// </summary>
    private static string FormatCurrency(decimal value)
    {
        var culture = new CultureInfo("vi-VN");
        return value.ToString("N0", culture);
    }

    /// <summary>
    /// Lists local print queue names sorted case-insensitively. On failure a toast is shown and
    /// InstalledPrinters keeps its previous contents.
    /// </summary>
    private void LoadInstalledPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            var names = server.GetPrintQueues()
                .Select(q => q.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

            InstalledPrinters = new ObservableCollection<string>(names);
        }
        catch (Exception ex)
        {
            ShowToast($"Không thể tải máy in: {ex.Message}", true);
        }
    }

    private void InitializeBankOptions()
    {
        // The first entry has an empty BIN and serves as the "no bank" placeholder. The BVBank
        // entry reuses MomoBankBin, the same BIN the wallet QR is built with.
        BankOptions = new ObservableCollection<BankOption>
        {
            new("Chọn ngân hàng", string.Empty),
            new("BVBank (Bản Việt)", MomoBankBin),
            new("Vietcombank", "970436"),
            new("VietinBank", "970415"),
            new("BIDV", "970418"),
            new("Agribank", "970405"),
            new("ACB", "970416"),
            new("Techcombank", "970407"),
            new("MBBank", "970422"),
            new("TPBank", "970423"),
            new("Sacombank", "970403"),
            new("VPBank", "970432"),
            new("VIB", "970441"),
            new("SHB", "970443"),
            new("HDBank", "970437"),
            new("Eximbank", "970431"),
            new("OCB", "970448"),
            new("MSB", "970426"),
            new("SeABank", "970440"),
            new("Nam A Bank", "970428"),
            new("Kienlongbank", "970452"),
            new("PVcomBank", "970412")
        };
    }

    private void SyncSelectedBankOption()
    {
        if (BankOptions.Count == 0)
        {
            return;
        }

        // Options with an empty BIN are excluded from matching, so the placeholder is never
        // matched directly. It is chosen only in the fallback below, when the stored BIN matches
        // no bank.
        var match = BankOptions.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b.Bin)
                                                    && string.Equals(b.Bin, BankBin, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            if (!Equals(SelectedBankOption, match))
            {
                SelectedBankOption = match;
            }

            return;
        }

        if (!ReferenceEquals(SelectedBankOption, BankOptions.First()))
        {
            SelectedBankOption = BankOptions.First();
        }
    }

    /// <summary>
    /// The printer list is refreshed every time the panel opens. Each Open* method sets its own
    /// flag and clears the other two, so only one settings panel is open at a time.
    /// </summary>
    private void OpenPrinterConfig()
    {
        LoadInstalledPrinters();
        IsPrinterSettingsOpen = true;
        IsStoreBranchSettingsOpen = false;
        IsBankSettingsOpen = false;
    }

    private void OpenStoreBranchConfig()
    {
        // If no branch is chosen, or the chosen id is no longer in Branches, the first branch is
        // selected. Otherwise, or when there are no branches, the form is refilled from the
        // current selection.
        if ((!SettingsBranchId.HasValue || !Branches.Any(b => b.branch_id == SettingsBranchId))
            && Branches.Count > 0)
        {
            SettingsBranchId = Branches[0].branch_id;
        }
        else
        {
            SyncSettingsBranchForm();
        }

        IsStoreBranchSettingsOpen = true;
        IsPrinterSettingsOpen = false;
        IsBankSettingsOpen = false;
    }

    private void LoadPrinterConfig()
    {
        // Null text settings become empty strings, and a blank note template becomes the default.
        // BankBin must be assigned before SyncSelectedBankOption so the picker matches the stored
        // BIN.
        var config = PrinterConfigService.Load();
        InvoicePrinterName = config.InvoicePrinter;
        KitchenPrinterName = config.KitchenPrinter;
        BankBin = config.BankBin ?? string.Empty;
        BankName = config.BankName ?? string.Empty;
        BankAccountNumber = config.BankAccountNumber ?? string.Empty;
        BankAccountName = config.BankAccountName ?? string.Empty;
        BankNoteTemplate = string.IsNullOrWhiteSpace(config.PaymentNoteTemplate)
            ? "HD {order_id}"
            : config.PaymentNoteTemplate;
        MomoAccountNumber = config.MomoAccountNumber ?? string.Empty;
        MomoPhoneSuffix = config.MomoPhoneSuffix ?? string.Empty;
        SyncSelectedBankOption();
    }

    private void OpenBankConfig()
    {
        IsBankSettingsOpen = true;
        IsStoreBranchSettingsOpen = false;
        IsPrinterSettingsOpen = false;
    }

    private void SyncSettingsBranchForm()
    {
        // With no valid id and at least one branch, the first branch is selected and the method
        // returns without filling the fields itself. With no branches, it continues and the lookup
        // below finds nothing, which clears the fields.
        if (!SettingsBranchId.HasValue || SettingsBranchId.Value <= 0)
        {
            if (Branches.Count > 0)
            {
                SettingsBranchId = Branches[0].branch_id;
                return;
            }
        }

        var selectedBranch = SettingsBranchId.HasValue
            ? Branches.FirstOrDefault(b => b.branch_id == SettingsBranchId.Value)
            : null;

        SettingsBranchName = selectedBranch?.name ?? string.Empty;
        SettingsBranchAddress = selectedBranch?.address ?? string.Empty;
        SettingsBranchDescription = selectedBranch?.description ?? string.Empty;
    }

    private async Task SaveSettingsBranchAsync()
    {
        if (!IsAuthenticated)
        {
            return;
        }

        // Requires a positive branch id and a non-blank name. Address and description are optional
        // and saved as null when blank.
        if (!SettingsBranchId.HasValue || SettingsBranchId.Value <= 0)
        {
            ShowToast("Vui lòng chọn chi nhánh", true);
            return;
        }

        if (string.IsNullOrWhiteSpace(SettingsBranchName))
        {
            ShowToast("Vui lòng nhập tên chi nhánh", true);
            return;
        }

        try
        {
            var payload = new Branch
            {
                branch_id = SettingsBranchId.Value,
                name = SettingsBranchName.Trim(),
                address = string.IsNullOrWhiteSpace(SettingsBranchAddress) ? null : SettingsBranchAddress.Trim(),
                description = string.IsNullOrWhiteSpace(SettingsBranchDescription) ? null : SettingsBranchDescription.Trim()
            };

            await _api.SaveBranchAsync(payload);
            ShowToast("Lưu thông tin chi nhánh thành công", false);
            // After a successful save, branches are reloaded and the same id is reselected. The
            // form then shows the reloaded copy. A failure in the save or the reload ends in the
            // same error toast.
            await LoadBranchesAsync();
            SettingsBranchId = payload.branch_id;
            SyncSettingsBranchForm();
        }
        catch (Exception ex)
        {
            ShowToast($"Lỗi lưu thông tin chi nhánh: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Values are saved as entered, without trimming or account normalization. A blank template is
    /// stored blank, and the default is applied again on load and when building the note.
    /// </summary>
    private void SavePrinterConfig()
    {
        PrinterConfigService.Save(new PrinterConfig
        {
            InvoicePrinter = InvoicePrinterName,
            KitchenPrinter = KitchenPrinterName,
            BankName = BankName,
            BankBin = BankBin,
            BankAccountNumber = BankAccountNumber,
            BankAccountName = BankAccountName,
            PaymentNoteTemplate = BankNoteTemplate,
            MomoAccountNumber = MomoAccountNumber,
            MomoPhoneSuffix = MomoPhoneSuffix
        });
    }

    /// <summary>
    /// Runs only for a signed-in user who can see the permissions tab. Roles, users and scopes are
    /// loaded in sequence. If a call throws, the collections assigned before the failure stay in
    /// place and a toast shows the error.
    /// </summary>
    private async Task LoadPermissionsAsync()
    {
        if (!IsAuthenticated || !ShowPermissionsTab)
        {
            return;
        }

        try
        {
            var roles = await _api.GetPermissionRolesAsync();
            Roles = new ObservableCollection<PermissionRole>(roles);

            // Only staff roles become choices, and all start selected. A role with a blank name is
            // labelled by its numeric id.
            RoleChoices = new ObservableCollection<SelectionItem<int>>();
            foreach (var role in Roles.Where(IsStaffRole))
            {
                var label = ToRoleLabel(role.name) ?? role.role_id.ToString();
                RoleChoices.Add(new SelectionItem<int>(role.role_id, label, true));
            }

            var users = await _api.GetPermissionUsersAsync();
            // Keeps only users whose role_level is staff or manager, ignoring case. Each user's
            // branch display text is filled in, then users are sorted by full name, falling back
            // to username. The filtered view is rebuilt afterwards.
            allPermissionUsers = users
                .Where(user => string.Equals(user.role_level, "staff", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(user.role_level, "manager", StringComparison.OrdinalIgnoreCase))
                .Select(user =>
                {
                    user.branch_display = ResolvePermissionBranchDisplay(user.branch_ids);
                    return user;
                })
                .OrderBy(user => user.full_name ?? user.username ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            ApplyPermissionUserFilters();

            ScopeChoices = new ObservableCollection<SelectionItem<string>>();
            // Every available scope is offered, unselected, with a Vietnamese label where one is
            // known.
            foreach (var scope in availableScopes)
            {
                ScopeChoices.Add(new SelectionItem<string>(scope, ToScopeLabel(scope), false));
            }
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message, true);
        }
    }

    /// <summary>
    /// Known names match exactly and are case-sensitive. Unknown names pass through unchanged.
    /// Blank input returns null so the caller can fall back to the role id.
    /// </summary>
    private static string? ToRoleLabel(string? roleName)
    {
        if (string.IsNullOrWhiteSpace(roleName))
        {
            return null;
        }

        return roleName switch
        {
            "admin" => "Admin",
            "manager" => "Quản lý",
            "staff" => "Nhân viên",
            _ => roleName
        };
    }

    /// <summary>
    /// A role counts as staff if its trimmed name is "staff" in any case, or if its lower-cased
    /// description contains "nhân viên". A null role never counts.
    /// </summary>
    private static bool IsStaffRole(PermissionRole role)
    {
        if (role is null)
        {
            return false;
        }

        if (string.Equals(role.name?.Trim(), "staff", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var description = role.description?.Trim().ToLowerInvariant();
        return description is not null && description.Contains("nhân viên");
    }

    /// <summary>
    /// Maps known scope keys to Vietnamese labels. Any other key is shown as the raw key.
    /// </summary>
    private static string ToScopeLabel(string scope)
    {
        return scope switch
        {
            "overview" => "Tổng quan",
            "tables" => "Bàn ăn",
            "categories" => "Danh mục",
            "products" => "Hàng hóa",
            "orders" => "Đơn hàng",
            "reports" => "Báo cáo",
            "permissions" => "Phân quyền",
            "settings" => "Cấu hình",
            _ => scope
        };
    }
}
