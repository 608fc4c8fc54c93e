/*
 * Runs an order's bank-transfer photo dialog and prints its invoice and kitchen ticket.
 * ShowTransferProofPickerAsync builds a modal window in code and wires its controls to a
 * TransferProofDialogState, whose handlers share pendingFilePath, dialogResult and
 * suppressNextPreviewClick; the method returns dialogResult once the window closes. In payment
 * mode a picked file is uploaded on confirm and handed back to the caller as a payload. In
 * management mode the handlers delete or replace the stored photo through _api themselves.
 * PrintOrder and PrintKitchen both go through PrintDocumentToPrinter, which finds a
 * local print queue by name and prints a FlowDocument built at that printer's printable width; the
 * invoice is laid out by BuildOrderDocument and its row and cell helpers.
 */
using AppWin.Models;
using AppWin.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using QRCoder;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Table = System.Windows.Documents.Table;

namespace AppWin.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Outcome handed back by ShowTransferProofPickerAsync. Cancelled is set when the dialog is
        /// closed without confirming. On a confirmed payment, Payload carries the uploaded proof,
        /// or is null when the user chose to go ahead without one, in which case RequireConfirm
        /// asks the caller to confirm the payment once more.
        /// </summary>
        private sealed class TransferProofDialogResult
        {
            public bool Cancelled { get; set; }
            public bool RequireConfirm { get; set; }
            public OrderTransferProofPayload? Payload { get; set; }
        }

        /// <summary>
        /// forPayment true is the payment flow: a picked photo is uploaded when the action button
        /// confirms, and the result carries its payload for the status change. forPayment false is
        /// the management flow: the stored photo is shown, and the clear and action buttons delete
        /// or replace it on the server at once. The controls are wired to a
        /// TransferProofDialogState, which holds the dialog's state and handlers; its result is
        /// read after ShowDialog returns.
        /// </summary>
        private async Task<TransferProofDialogResult> ShowTransferProofPickerAsync(bool forPayment)
        {
            // Owner is the main window when an Application exists. CenterOwner places the dialog
            // over that window and makes it modal to it.
            var dialog = new Window
            {
                Title = forPayment ? "Ảnh chuyển khoản" : "Hình chuyển khoản",
                Width = 560,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = Application.Current?.MainWindow,
                Background = Brushes.White,
                WindowStyle = WindowStyle.ToolWindow
            };

            var title = new TextBlock
            {
                Text = forPayment ? "Ảnh chuyển khoản" : "Hình chuyển khoản",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
            };

            var subtitle = new TextBlock
            {
                Text = forPayment
                    ? "Bạn có thể bỏ qua ảnh và bổ sung sau khi đơn đã thanh toán."
                    : "Xem, xóa hoặc thay thế ảnh chuyển khoản của đơn hàng.",
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
            };

            // Hand cursor because a click on the preview opens the photo at full size.
            var previewImage = new Image
            {
                Stretch = Stretch.Uniform,
                Height = 280,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var emptyText = new TextBlock
            {
                Text = "Chưa có ảnh chuyển khoản",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
            };

            // Starts collapsed; UpdatePreview shows it whenever an image is shown.
            var clearButton = new Button
            {
                Content = "✕",
                Width = 34,
                Height = 34,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 10, 0),
                Background = new SolidColorBrush(Color.FromArgb(205, 15, 23, 42)),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = Brushes.White,
                Padding = new Thickness(0),
                Opacity = 0.96,
                Visibility = Visibility.Collapsed
            };

            // Image, placeholder text and ✕ share one Grid cell, so the ✕ lies over the image's
            // top-right corner and the placeholder sits over an empty image.
            var previewBorder = new Border
            {
                Height = 280,
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Child = new Grid
                {
                    Children =
                    {
                        previewImage,
                        emptyText,
                        clearButton
                    }
                }
            };

            // UpdatePreview shows it in both modes; its label tells whether a photo is already
            // there.
            var chooseFileButton = new Button
            {
                Content = "Chọn ảnh",
                Tag = "secondary",
                Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253)),
                Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                Padding = new Thickness(14, 7, 14, 7),
                MinWidth = 110
            };

            var secondaryButton = new Button
            {
                Content = forPayment ? "Trở lại" : "Đóng",
                Tag = "secondary",
                Padding = new Thickness(14, 7, 14, 7),
                MinWidth = 110
            };

            // UpdatePreview sets its label and state: in payment mode it confirms with the picked
            // photo or skips it; in management mode it replaces the stored photo once a new one is
            // picked.
            var actionButton = new Button
            {
                Content = forPayment ? "Bỏ qua" : "Thay thế",
                Tag = "primary",
                Background = new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(21, 128, 61)),
                Foreground = Brushes.White,
                Padding = new Thickness(14, 7, 14, 7),
                MinWidth = 110,
                IsEnabled = forPayment
            };

            var state = new TransferProofDialogState
            {
                owner = this,
                previewImage = previewImage,
                emptyText = emptyText,
                clearButton = clearButton,
                chooseFileButton = chooseFileButton,
                forPayment = forPayment,
                actionButton = actionButton,
                dialog = dialog
            };
            clearButton.Click += state.OnClearClick;
            previewImage.MouseLeftButtonUp += state.OnPreviewMouseUp;
            chooseFileButton.Click += state.OnChooseFileClick;
            secondaryButton.Click += state.OnCancelClick;
            actionButton.Click += state.OnActionClick;

            // Vertical layout: title, subtitle, framed preview, a row holding the choose button,
            // then a right-aligned row with back/close, a spacer and the action button.
            var content = new StackPanel { Margin = new Thickness(20) };
            content.Children.Add(title);
            content.Children.Add(subtitle);
            content.Children.Add(new Border
            {
                Margin = new Thickness(0, 16, 0, 0),
                Child = previewBorder
            });

            var actionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 14, 0, 0)
            };
            actionRow.Children.Add(chooseFileButton);
            content.Children.Add(actionRow);

            var closeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0)
            };
            closeRow.Children.Add(secondaryButton);
            // Transparent 10px Border used only as a gap between the two buttons.
            closeRow.Children.Add(new Border { Width = 10, Background = Brushes.Transparent });
            closeRow.Children.Add(actionButton);
            content.Children.Add(closeRow);

            // Management mode with a stored proof loads it before the window is shown, so the
            // window appears only after the download ends. Every other case opens on the
            // placeholder.
            if (!forPayment && HasOrderTransferProof)
            {
                state.UpdatePreview(await state.LoadUploadedProofAsync(), true, false);
            }
            else
            {
                state.UpdatePreview(null, false, false);
            }

            dialog.Content = content;
            // Blocks until a handler sets DialogResult or the window is closed; a window closed
            // any other way leaves no result, which counts as cancelled.
            dialog.ShowDialog();

            return state.dialogResult ?? new TransferProofDialogResult { Cancelled = true };
        }

        /// <summary>
        /// Decodes image bytes into a frozen bitmap, as BuildQrImageFromPayload does: OnLoad reads
        /// the whole stream in EndInit, so the stream can be disposed at once.
        /// </summary>
        private static BitmapImage LoadBitmapFromBytes(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes);
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = ms;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        private static BitmapImage LoadBitmapFromFile(string path) => LoadBitmapFromBytes(File.ReadAllBytes(path));

        /// <summary>
        /// Opens the picker in management mode when CanManageOrderTransferProof allows it. The
        /// result is not needed, because the dialog's handlers already delete or replace the stored
        /// proof.
        /// </summary>
        private async Task ViewOrderTransferProofAsync()
        {
            if (!CanManageOrderTransferProof)
                return;

            await ShowTransferProofPickerAsync(false);
        }

        /// <summary>
        /// Same gate and same management-mode dialog as ViewOrderTransferProofAsync; the result is
        /// ignored for the same reason.
        /// </summary>
        private async Task ManageOrderTransferProofAsync()
        {
            if (!CanManageOrderTransferProof)
                return;

            await ShowTransferProofPickerAsync(false);
        }

        /// <summary>
        /// Asks for confirmation and awaits deletion on the server. Unlike the dialog's ✕, it
        /// clears local state only after the call succeeds, so a failure leaves the snapshot
        /// unchanged and shows an error toast.
        /// </summary>
        private async Task DeleteOrderTransferProofAsync()
        {
            if (!HasOrderTransferProof || EditingOrder == null)
                return;

            var confirm = MessageBox.Show("Bạn có chắc muốn xóa ảnh chuyển khoản hiện tại?",
                "Xóa ảnh chuyển khoản", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                await _api.DeleteOrderTransferProofAsync(EditingOrder.order_id, EditingOrder.branch_id);
                // Creates a snapshot when the order has none, so the next line cannot hit a null.
                EditingOrder.snapshot ??= new OrderSnapshot();
                EditingOrder.snapshot.transfer_proof = null;
                // Raises change notifications for both properties, so bound controls refresh after
                // transfer_proof changes.
                OnPropertyChanged(nameof(HasOrderTransferProof));
                OnPropertyChanged(nameof(OrderTransferProofActionLabel));
                ShowToast("Đã xóa ảnh chuyển khoản", false);
            }
            catch (Exception ex)
            {
                ShowToast($"Không thể xóa ảnh chuyển khoản: {ex.Message}", true);
            }
        }

        /// <summary>
        /// The document is passed as a factory, so it is built only after the invoice printer's
        /// printable width is known.
        /// </summary>
        private void PrintOrder()
        {
            if (!CanPrintOrder || EditingOrder == null) return;
            PrintDocumentToPrinter(
                InvoicePrinterName,
                width => BuildOrderDocument(EditingOrder, width),
                $"Hoa don #{EditingOrder.order_id}",
                "Đã in thành công");
        }

        /// <summary>
        /// Asks before reprinting an order id found in printedKitchenOrderIds. The id is added only
        /// when PrintDocumentToPrinter returns true, so a failed print does not count as printed.
        /// </summary>
        private void PrintKitchen()
        {
            if (!CanPrintOrder || EditingOrder == null) return;
            if (printedKitchenOrderIds.Contains(EditingOrder.order_id))
            {
                var confirm = MessageBox.Show("Đơn này đã in bếp trước đó. Bạn có muốn in tiếp không?",
                    "Xác nhận in lại phiếu bếp", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
            }

            if (PrintDocumentToPrinter(
                    KitchenPrinterName,
                    width => BuildKitchenDocument(EditingOrder, width),
                    $"Phieu bep #{EditingOrder.order_id}",
                    "Đã in thành công"))
            {
                printedKitchenOrderIds.Add(EditingOrder.order_id);
            }
        }

        /// <summary>
        /// Returns true only when the job was handed to the queue without an exception. A missing
        /// printer name, an unknown queue and any thrown error each show a toast and return false.
        /// The factory receives PrintableAreaWidth, and the page is sized to the printable area.
        /// </summary>
        private bool PrintDocumentToPrinter(string printerName, Func<double, FlowDocument> docFactory, string jobName, string successMessage)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    ShowToast("Chưa cấu hình máy in", true);
                    return false;
                }

                using var queue = ResolvePrintQueue(printerName);
                if (queue == null)
                {
                    ShowToast($"Không tìm thấy máy in: {printerName}", true);
                    return false;
                }

                // The PrintDialog is never shown. It only carries the chosen queue and reports
                // that printer's printable area.
                var pd = new System.Windows.Controls.PrintDialog
                {
                    PrintQueue = queue
                };

                var doc = docFactory(pd.PrintableAreaWidth);
                doc.PageHeight = pd.PrintableAreaHeight;
                doc.PageWidth = pd.PrintableAreaWidth;
                // Setting ColumnWidth to the full page width keeps the FlowDocument in a single
                // column instead of splitting it into several on a wide page.
                doc.ColumnWidth = pd.PrintableAreaWidth;

                // FlowDocument implements IDocumentPaginatorSource; its paginator splits the
                // content into pages for the job.
                pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, jobName);
                ShowToast(successMessage, false);
                return true;
            }
            catch (Exception ex)
            {
                ShowToast($"Lỗi in: {ex.Message}", true);
                return false;
            }
        }

        /// <summary>
        /// Exact name match against the queues from LocalPrintServer.GetPrintQueues(), ignoring
        /// case. Returns null when no queue matches. The other queues are disposed here; the caller
        /// disposes the one returned.
        /// </summary>
        private static PrintQueue ResolvePrintQueue(string printerName)
        {
            var printServer = new LocalPrintServer();
            var queues = printServer.GetPrintQueues().ToList();
            var match = queues
                .FirstOrDefault(q => string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase));
            foreach (var q in queues.Where(q => q != match))
                q.Dispose();
            return match;
        }

        /// <summary>
        /// Builds the invoice. Subtotal is the sum of unit_price × quantity. The discount is
        /// rounded to a whole amount with Math.Round's default midpoint-to-even rule. A positive
        /// total_amount on the order is used as the total, otherwise the total is subtotal minus
        /// discount. Example: 2 × 30,000 + 1 × 45,000 = 105,000; at 10% the discount is 10,500 and
        /// the total is 94,500.
        /// </summary>
        private FlowDocument BuildOrderDocument(Order order, double pageWidth)
        {
            var items = order.items ?? new List<OrderItem>();
            var subtotal = items.Sum(i => i.unit_price * i.quantity);
            var discountPercent = order.discount_percent;
            var discountAmount = Math.Round(subtotal * (discountPercent / 100m));
            var totalAmount = order.total_amount > 0m ? order.total_amount : subtotal - discountAmount;

            // Use safe fallback times for receipt presentation
            var arrival = order.created_at == default(DateTime) ? DateTime.Now : order.created_at;
            // updated_at is nullable; without it the departure time equals the arrival time.
            var departure = order.updated_at.GetValueOrDefault(arrival);

            // Page width minus the 20px padding on each side, but never below 240. A 280px
            // printable area gives 240; 500 gives 460.
            var effectiveWidth = Math.Max(240, pageWidth - 40);

            var doc = new FlowDocument
            {
                PagePadding = new Thickness(20, 20, 20, 20),
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = 13
            };

            // Title header (branch)
            {
                var p = new Paragraph { TextAlignment = TextAlignment.Center, FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) };
                // Branch name when present; otherwise the heading text stands in its place.
                p.Inlines.Add(order.branch_name ?? "HÓA ĐƠN THANH TOÁN");
                doc.Blocks.Add(p);
            }
            {
                var p = new Paragraph { TextAlignment = TextAlignment.Center, FontSize = 12, Margin = new Thickness(0, 0, 0, 4) };
                p.Inlines.Add("HÓA ĐƠN THANH TOÁN");
                doc.Blocks.Add(p);
            }

            // Info table: two columns (label, value)
            {
                var labelW = 70.0; // left label width
                // With the smallest width, 240, this is 240 − 70 = 170.
                var valueW = Math.Max(120, effectiveWidth - labelW);
                var infoTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 6) };
                infoTable.Columns.Add(new TableColumn { Width = new GridLength(labelW) });
                infoTable.Columns.Add(new TableColumn { Width = new GridLength(valueW) });
                var body = new TableRowGroup();

                body.Rows.Add(BuildInfoRow("Số:", $"#{order.order_id}"));
                // Prints the moment of printing, not the order's creation date.
                body.Rows.Add(BuildInfoRow("Ngày:", DateTime.Now.ToString("dd/MM/yyyy")));
                // table_name wins. Without it, table_id −1 prints "Mua về" and any other id prints
                // as a number.
                var tableText = string.IsNullOrWhiteSpace(order.table_name) ? (order.table_id == -1 ? "Mua về" : order.table_id.ToString()) : order.table_name;
                body.Rows.Add(BuildInfoRow("Bàn:", tableText));
                body.Rows.Add(BuildInfoRow("Giảm giá:", $"{discountPercent}%"));
                body.Rows.Add(BuildInfoRow("Giờ vào:", arrival.ToString("dd/MM/yyyy HH:mm")));
                body.Rows.Add(BuildInfoRow("Giờ ra:", departure.ToString("dd/MM/yyyy HH:mm")));

                infoTable.RowGroups.Add(body);
                doc.Blocks.Add(infoTable);
            }

            // Items table
            {
                var itemsTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 0) };
                // Column shares 0.38 + 0.17 + 0.08 + 0.08 + 0.29 add up to 1. At 240 this gives
                // 91.2, 40.8, 19.2, 19.2 and 69.6.
                itemsTable.Columns.Add(new TableColumn { Width = new GridLength(effectiveWidth * 0.38) });
                itemsTable.Columns.Add(new TableColumn { Width = new GridLength(effectiveWidth * 0.17) });
                itemsTable.Columns.Add(new TableColumn { Width = new GridLength(effectiveWidth * 0.08) });
                itemsTable.Columns.Add(new TableColumn { Width = new GridLength(effectiveWidth * 0.08) });
                itemsTable.Columns.Add(new TableColumn { Width = new GridLength(effectiveWidth * 0.29) });

                var headerRow = new TableRow();
                headerRow.Cells.Add(BuildCell("Tên hàng", FontWeights.Bold));
                headerRow.Cells.Add(BuildCell("Đ.giá", FontWeights.Bold, TextAlignment.Right));
                headerRow.Cells.Add(BuildCell("CK", FontWeights.Bold, TextAlignment.Right));
                headerRow.Cells.Add(BuildCell("SL", FontWeights.Bold, TextAlignment.Right));
                headerRow.Cells.Add(BuildCell("TT", FontWeights.Bold, TextAlignment.Right));

                var header = new TableRowGroup();
                header.Rows.Add(headerRow);
                // Dashed divider under the header, spanning all five columns.
                header.Rows.Add(BuildDashRow(effectiveWidth));
                itemsTable.RowGroups.Add(header);

                var body = new TableRowGroup();
                foreach (var item in items)
                {
                    var row = new TableRow();
                    // Falls back to product_id when the item has no name.
                    row.Cells.Add(BuildCell(item.product_name ?? item.product_id.ToString(), alignment: TextAlignment.Left));
                    row.Cells.Add(BuildCell(FormatCurrency(item.unit_price), alignment: TextAlignment.Right));
                    // The per-line discount column always prints 0%. The line amount is
                    // item.line_total as stored, while the subtotal is recomputed from unit_price
                    // × quantity.
                    row.Cells.Add(BuildCell("0%", alignment: TextAlignment.Right));
                    row.Cells.Add(BuildCell(item.quantity.ToString(), alignment: TextAlignment.Right));
                    row.Cells.Add(BuildCell(FormatCurrency(item.line_total), alignment: TextAlignment.Right));
                    body.Rows.Add(row);
                    // A dashed divider follows every item row.
                    body.Rows.Add(BuildDashRow(effectiveWidth));
                }

                itemsTable.RowGroups.Add(body);
                doc.Blocks.Add(itemsTable);
            }

            // Totals
            {
                var totalsTable = new Table();
                totalsTable.Margin = new Thickness(0, 8, 0, 0);
                totalsTable.CellSpacing = 0;
                var totalLabelW = 120.0;
                // At the smallest width, 240 − 120 leaves 120, which is also the floor.
                var totalValueW = Math.Max(120, effectiveWidth - totalLabelW);
                totalsTable.Columns.Add(new TableColumn { Width = new GridLength(totalLabelW) });
                totalsTable.Columns.Add(new TableColumn { Width = new GridLength(totalValueW) });

                var tBody = new TableRowGroup();
                tBody.Rows.Add(BuildInfoRow("Tạm tính", FormatCurrency(subtotal), true));
                tBody.Rows.Add(BuildInfoRow("Giảm giá", FormatCurrency(discountAmount), true));
                // Only the final total gets a top border; subtotal and discount rows stay plain.
                var totalRow = BuildInfoRow("Tổng thanh toán", FormatCurrency(totalAmount), true);
                // top border on totals row
                totalRow.Cells[0].BorderThickness = new Thickness(0, 1, 0, 0);
                totalRow.Cells[1].BorderThickness = new Thickness(0, 1, 0, 0);
                totalRow.Cells[0].BorderBrush = Brushes.Black;
                totalRow.Cells[1].BorderBrush = Brushes.Black;
                tBody.Rows.Add(totalRow);

                totalsTable.RowGroups.Add(tBody);
                doc.Blocks.Add(totalsTable);
            }

            var paymentNote = BuildPaymentNote(order);
            // The QR block is added only when the builder returns one.
            var qrBlock = BuildPaymentQrBlock(totalAmount, paymentNote);
            if (qrBlock != null)
            {
                doc.Blocks.Add(qrBlock);
            }

            // Footer
            {
                var p = new Paragraph { TextAlignment = TextAlignment.Center, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };
                p.Inlines.Add("Cảm ơn quý khách!");
                doc.Blocks.Add(p);
            }

            return doc;
        }

        /// <summary>
        /// Label cell left-aligned and regular, value cell right-aligned and bold on request. Used
        /// by both the info table and the totals table.
        /// </summary>
        private static TableRow BuildInfoRow(string label, string value, bool boldValue = false)
        {
            var row = new TableRow();
            row.Cells.Add(BuildInfoCell(label, bold: false, alignment: TextAlignment.Left));
            row.Cells.Add(BuildInfoCell(value, bold: boldValue, alignment: TextAlignment.Right));
            return row;
        }

        /// <summary>
        /// 12pt paragraph with no margin and a small cell padding. Weight is set only when given,
        /// otherwise it is inherited from the document.
        /// </summary>
        private static TableCell BuildCell(string text, FontWeight? weight = null, TextAlignment alignment = TextAlignment.Left)
        {
            var p = new Paragraph(new Run(text))
            {
                TextAlignment = alignment,
                Margin = new Thickness(0),
                FontSize = 12
            };
            if (weight.HasValue) p.FontWeight = weight.Value;
            return new TableCell(p)
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2, 1, 2, 1)
            };
        }

        /// <summary>
        /// Canvas width is at least 120. It holds a 1px gray line dashed 2-on, 2-off. The cell
        /// spans five columns, matching the items table.
        /// </summary>
        private static TableRow BuildDashRow(double width)
        {
            var w = Math.Max(120, width);
            var canvas = new Canvas { Width = w, Height = 2 };
            var line = new Line { X1 = 0, Y1 = 0, X2 = w, Y2 = 0, Stroke = Brushes.Gray, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 }, SnapsToDevicePixels = true };
            canvas.Children.Add(line);

            var cell = new TableCell(new BlockUIContainer(canvas))
            {
                ColumnSpan = 5,
                Padding = new Thickness(0, 1, 0, 1),
                BorderThickness = new Thickness(0)
            };
            var row = new TableRow();
            row.Cells.Add(cell);
            return row;
        }

        /// <summary>
        /// Same sizing and padding as BuildCell; the weight is controlled by a bold flag instead of
        /// a nullable FontWeight.
        /// </summary>
        private static TableCell BuildInfoCell(string text, bool bold = false, TextAlignment alignment = TextAlignment.Left)
        {
            var paragraph = new Paragraph(new Run(text))
            {
                TextAlignment = alignment,
                Margin = new Thickness(0),
                FontSize = 12
            };
            if (bold)
            {
                paragraph.FontWeight = FontWeights.Bold;
            }

            return new TableCell(paragraph)
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2, 1, 2, 1)
            };
        }

    }
}
