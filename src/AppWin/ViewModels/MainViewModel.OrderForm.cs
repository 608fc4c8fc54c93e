/*
 * Drives the order form of the main view model, covering opening a new or existing order, editing
 * the cart, saving it and changing an order's status. Opening a form resets or maps the cart,
 * picks a branch, then reloads that branch's categories, tables and products. Cart edits flow
 * through collection and item change events into UpdateOrderCartSummary, and note edits feed a
 * capped, persisted suggestion list. Saving or changing status calls the API, closes the form and
 * reloads the first page of orders. Paying first asks for a payment method in a modal dialog built
 * in code, and for bank transfer also asks for a proof image.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Xps.Packaging;
using CommunityToolkit.Mvvm.ComponentModel;
using AppWin.Services;
using AppWin.Models;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Printing;
using Product = AppWin.Models.Product;
using System.ComponentModel.DataAnnotations;

namespace AppWin.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Awaits the three loads one after another, so products are requested only after
        /// categories and tables have finished loading for the current OrderFormBranchId.
        /// </summary>
        private async Task ReloadOrderBranchContextAsync()
        {
            await LoadOrderCategoriesAsync();
            await LoadOrderTablesAsync();
            await LoadOrderProductsAsync();
        }

        /// <summary>
        /// Null-safe check: a missing table counts as inactive, and the status match ignores case,
        /// so "Active" and "ACTIVE" both pass.
        /// </summary>
        private static bool IsTableActive(Table table)
        {
            return table != null && string.Equals(table.status, "active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the table ids that already hold an active order today in the given branch,
        /// optionally ignoring one order so that the order being edited does not block its own
        /// table.
        /// </summary>
        private async Task<HashSet<int>> GetActiveOrderTableIdsAsync(int branchId, int? excludeOrderId)
        {
            try
            {
                var today = DateTime.Today;
                // The window runs from local midnight to the last tick of today, and both ends are
                // sent as UTC round-trip ("o") strings.
                var endOfToday = today.AddDays(1).AddTicks(-1);
                var filter = new OrderFilter
                {
                    branchId = branchId,
                    tableId = 0,
                    startDate = today.ToUniversalTime().ToString("o"),
                    endDate = endOfToday.ToUniversalTime().ToString("o")
                };

                var response = await _api.GetOrdersAsync(filter);
                var orders = response.data ?? new List<Order>();

                // Keeps active orders only, drops the excluded order and any id of zero or below;
                // the HashSet also collapses duplicates, so two active orders on table 4 give one
                // entry.
                return new HashSet<int>(orders
                    .Where(o => string.Equals(o.status, "active", StringComparison.OrdinalIgnoreCase))
                    .Where(o => !excludeOrderId.HasValue || o.order_id != excludeOrderId.Value)
                    .Select(o => o.table_id)
                    .Where(id => id > 0)
                    .Distinct());
            }
            catch
            {
                // Any failure, including a failed request, yields an empty set, so callers then
                // treat no table as occupied.
                return new HashSet<int>();
            }
        }

        /// <summary>
        /// Resets every form field for a new order before showing the form, and does nothing unless
        /// the user is signed in and the orders tab is visible.
        /// </summary>
        private async Task OpenOrderCreateAsync()
        {
            if (!IsAuthenticated || !ShowOrdersTab)
                return;

            EditingOrder = null;
            OrderCart.Clear();
            OrderFilterCategoryId = 0;
            OrderFilterSearch = string.Empty;
            OrderFormDiscountPercent = 0;
            OrderFormTable = null;
            IsOrderCreateOpen = true;

            // Branches are fetched on demand so GetDefaultOrderBranchId has a list to fall back
            // on.
            if (Branches.Count == 0)
                await LoadBranchesAsync();

            // The flag is held true only around the branch assignment, and the branch context is
            // then loaded by the awaited reload below.
            suppressOrderBranchContextReload = true;
            OrderFormBranchId = GetDefaultOrderBranchId();
            suppressOrderBranchContextReload = false;
            await ReloadOrderBranchContextAsync();
            UpdateOrderCartSummary();
        }

        /// <summary>
        /// Only hides the form and clears EditingOrder; cart, branch, table and discount values
        /// stay set until the next open resets them, which SaveOrderAsync relies on when it reads
        /// OrderFormBranchId after closing.
        /// </summary>
        private void CloseOrderCreate()
        {
            IsOrderCreateOpen = false;
            EditingOrder = null;
            orderTablesLoadVersion++;
        }

        /// <summary>
        /// Loads the full order from the API and maps its items into the cart; any failure shows an
        /// error toast and leaves the form as it was.
        /// </summary>
        private async Task OpenOrderEditAsync(Order order)
        {
            if (!IsAuthenticated || order == null) return;

            try
            {
                var detail = await _api.GetOrderDetailAsync(order.order_id, order.branch_id);
                // If the detail call returns null, the summary row passed in is edited instead,
                // and a null item list becomes empty so the mapping loop is safe.
                EditingOrder = detail ?? order;

                if (EditingOrder.items == null)
                    EditingOrder.items = new List<OrderItem>();

                OrderCart.Clear();
                OrderFilterCategoryId = 0;
                OrderFilterSearch = string.Empty;
                foreach (var original in EditingOrder.items)
                {
                    // Builds a minimal Product from the line item, so the cart prices each item at
                    // the unit price stored on the order, not the current catalogue price.
                    var mapped = new OrderCartItem(
                        new Product
                        {
                            product_id = original.product_id,
                            name = original.product_name,
                            sale_price = original.unit_price
                        },
                        original.quantity,
                        original.note,
                        original.is_gift == true
                    );
                    OrderCart.Add(mapped);
                }

                suppressOrderBranchContextReload = true;
                OrderFormBranchId = EditingOrder.branch_id;
                OrderFormTableId = EditingOrder.table_id;
                OrderFormTable = null;
                // Math.Round uses banker's rounding before the clamp: 12.5 becomes 12, 137.6
                // becomes 138 and is clamped to 100, and -3.2 becomes -3 and is clamped to 0.
                var normalizedDiscount = (int)Math.Round(EditingOrder.discount_percent);
                if (normalizedDiscount < 0) normalizedDiscount = 0;
                if (normalizedDiscount > 100) normalizedDiscount = 100;
                OrderFormDiscountPercent = normalizedDiscount;
                IsOrderCreateOpen = true;

                if (Branches.Count == 0)
                    await LoadBranchesAsync();

                // An order without a valid branch id falls back to the default branch.
                if (!OrderFormBranchId.HasValue || OrderFormBranchId.Value <= 0)
                    OrderFormBranchId = GetDefaultOrderBranchId();

                suppressOrderBranchContextReload = false;
                await ReloadOrderBranchContextAsync();
                UpdateOrderCartSummary();
                UpdateNoteSuggestionsFromCart();
            }
            catch (Exception ex)
            {
                // The flag is cleared here too, so a failed load never leaves branch reloads
                // suppressed.
                suppressOrderBranchContextReload = false;
                ShowToast("Không tải được chi tiết đơn: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Adding a product already in the cart, matched by product_id, raises its quantity by one
        /// instead of adding a second line; a new line starts at quantity 1, no note, not a gift.
        /// </summary>
        private void AddToOrderCart(Product? product)
        {
            if (product == null) return;
            var existing = OrderCart.FirstOrDefault(i => i.Product.product_id == product.product_id);
            if (existing != null)
                existing.Quantity += 1;
            else
                OrderCart.Add(new OrderCartItem(product, 1, null, false));
            UpdateOrderCartSummary();
        }

        /// <summary>
        /// Lists the edited order's log newest first; entries without created_at sort as
        /// DateTime.MinValue and land at the end.
        /// </summary>
        private void OpenOrderLog()
        {
            if (!IsEditingOrder)
                return;

            var orderedLog = (EditingOrder?.log_action ?? new List<OrderLogAction>())
                .OrderByDescending(i => i.created_at ?? DateTime.MinValue)
                .ToList();
            OrderLogItems = new ObservableCollection<OrderLogAction>(orderedLog);
            IsOrderLogOpen = true;
        }

        /// <summary>
        /// Prefers the branch selected in the orders list and falls back to the first loaded
        /// branch, or null when none are loaded.
        /// </summary>
        private int? GetDefaultOrderBranchId()
        {
            var selectedBranchId = SelectedBranch?.branch_id ?? 0;
            if (selectedBranchId > 0)
                return selectedBranchId;

            return Branches.FirstOrDefault()?.branch_id;
        }

        /// <summary>
        /// Uses the opposite order of preference to GetDefaultOrderBranchId: the first loaded
        /// branch wins, and the selected branch is used only when the list gives no positive id.
        /// </summary>
        private int? GetDefaultFormBranchId()
        {
            var firstBranchId = Branches.FirstOrDefault()?.branch_id ?? 0;
            if (firstBranchId > 0)
                return firstBranchId;

            var selectedBranchId = SelectedBranch?.branch_id ?? 0;
            return selectedBranchId > 0 ? selectedBranchId : null;
        }

        private void RemoveFromOrderCart(OrderCartItem? item)
        {
            if (item == null) return;
            OrderCart.Remove(item);
            UpdateOrderCartSummary();
        }

        /// <summary>
        /// Hooks item property changes for every added cart line and unhooks removed lines, so
        /// quantity, gift and note edits inside a line reach OrderCartItemChanged.
        /// </summary>
        private void OrderCartCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (OrderCartItem item in e.NewItems)
                    item.PropertyChanged += OrderCartItemChanged;
            }
            if (e.OldItems != null)
            {
                foreach (OrderCartItem item in e.OldItems)
                    item.PropertyChanged -= OrderCartItemChanged;
            }
            UpdateOrderCartSummary();
        }

        /// <summary>
        /// Quantity and gift changes alter the totals, so they refresh the summary; a note change
        /// only feeds the suggestion list.
        /// </summary>
        private void OrderCartItemChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(OrderCartItem.Quantity) or nameof(OrderCartItem.IsGift))
                UpdateOrderCartSummary();
            else if (e.PropertyName == nameof(OrderCartItem.Note))
            {
                if (sender is OrderCartItem item)
                    RegisterNoteSuggestion(item.Note);
            }
        }

        /// <summary>
        /// Computes nothing itself: it raises change notifications so the bound totals, item flag
        /// and save availability are re-read.
        /// </summary>
        private void UpdateOrderCartSummary()
        {
            OnPropertyChanged(nameof(OrderCartTotal));
            OnPropertyChanged(nameof(OrderCartTotalAfterDiscount));
            OnPropertyChanged(nameof(HasOrderCartItems));
            OnPropertyChanged(nameof(CanSaveOrder));
        }

        /// <summary>
        /// Adds a note to the front of the suggestions unless an equal note exists, ignoring case
        /// and surrounding spaces: "Less ice " is skipped when "less ice" is already listed.
        /// </summary>
        private void RegisterNoteSuggestion(string? note)
        {
            if (string.IsNullOrWhiteSpace(note))
                return;

            var trimmed = note.Trim();
            if (string.IsNullOrEmpty(trimmed))
                return;

            if (NoteSuggestions.Any(n => string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase)))
                return;

            NoteSuggestions.Insert(0, trimmed);
            // When the list exceeds NoteSuggestionLimit, the oldest entries at the end are
            // dropped, and the result is saved at once.
            while (NoteSuggestions.Count > NoteSuggestionLimit)
                NoteSuggestions.RemoveAt(NoteSuggestions.Count - 1);

            NoteSuggestionService.Save(NoteSuggestions);
        }

        /// <summary>
        /// Batch form of RegisterNoteSuggestion for the whole cart, saving only when something was
        /// added or trimmed.
        /// </summary>
        private void UpdateNoteSuggestionsFromCart()
        {
            var updated = false;
            foreach (var item in OrderCart)
            {
                var note = item.Note?.Trim();
                if (string.IsNullOrEmpty(note))
                    continue;

                if (!NoteSuggestions.Any(n => string.Equals(n, note, StringComparison.OrdinalIgnoreCase)))
                {
                    // Each new note goes to the front in cart order, so the note of the last cart
                    // line ends up first.
                    NoteSuggestions.Insert(0, note);
                    updated = true;
                }
            }

            while (NoteSuggestions.Count > NoteSuggestionLimit)
            {
                NoteSuggestions.RemoveAt(NoteSuggestions.Count - 1);
                updated = true;
            }

            if (updated)
                NoteSuggestionService.Save(NoteSuggestions);
        }

        /// <summary>
        /// Clamps the form discount to 0..100, so 120 is sent as 100 and -5 as 0.
        /// </summary>
        private int NormalizeDiscountPercent()
        {
            var d = OrderFormDiscountPercent;
            if (d < 0) return 0;
            if (d > 100) return 100;
            return d;
        }

        /// <summary>
        /// Sends the cart as a create or an update request, then resets the orders list to today in
        /// the saved branch and reloads it.
        /// </summary>
        private async Task SaveOrderAsync()
        {
            if (!IsAuthenticated || !IsOrderCreateOpen) return;
            // Branch, table and at least one cart line are required; otherwise a warning toast is
            // shown and nothing is sent.
            if (OrderFormBranchId == null || OrderFormTableId == null || OrderCart.Count == 0)
            {
                ShowToast("Vui lòng chọn chi nhánh, bàn và hàng hóa", true);
                return;
            }

            try
            {
                // Each cart line becomes one request item; blank notes are sent as null and other
                // notes are trimmed.
                var req = new CreateOrderRequest
                {
                    BranchId = OrderFormBranchId.Value,
                    TableId = OrderFormTableId.Value,
                    DiscountPercent = NormalizeDiscountPercent(),
                    Items = OrderCart.Select(i => new CreateOrderItemRequest
                    {
                        ProductId = i.Product.product_id,
                        Quantity = i.Quantity,
                        Note = string.IsNullOrWhiteSpace(i.Note) ? null : i.Note.Trim(),
                        IsGift = i.IsGift
                    }).ToList()
                };

                // An open edited order is updated by its id; otherwise a new order is created.
                if (IsEditingOrder && EditingOrder != null)
                {
                    await _api.UpdateOrderAsync(EditingOrder.order_id, req);
                    ShowToast("Cập nhật đơn hàng thành công", false);
                }
                else
                {
                    await _api.CreateOrderAsync(req);
                    ShowToast("Lưu đơn hàng thành công", false);
                }

                // Suggestions are recorded only after the API call succeeds, so a failed save
                // leaves them unchanged.
                UpdateNoteSuggestionsFromCart();
                CloseOrderCreate();
                EditingOrder = null;

                // Selects the branch the order was saved to, clears the table filter and sets the
                // date range to today, so the reloaded first page shows the saved order's day and
                // branch.
                var branch = Branches.FirstOrDefault(b => b.branch_id == OrderFormBranchId.Value);
                if (branch != null)
                    SelectedBranch = branch;

                SelectedTable = null;
                StartDate = DateTime.Today;
                EndDate = DateTime.Today;
                await LoadOrdersFirstPageAsync();
            }
            catch (Exception ex)
            {
                ShowToast("Không lưu được đơn hàng: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Changes the edited order's status; "paid" is treated as payment and any other value is
        /// labelled as a cancellation, and finalized orders are left untouched.
        /// </summary>
        private async Task UpdateOrderStatusAsync(string status)
        {
            if (!IsEditingOrder || EditingOrder == null) return;
            if (IsOrderFinalized) return;
            var label = status == "paid" ? "Thanh toán" : "Hủy đơn";
            string? paymentMethod = null;
            OrderTransferProofPayload? transferProofPayload = null;
            var requireConfirm = true;

            if (status == "paid")
            {
                // Payment needs a method; closing the picker returns null and stops the whole
                // action without a call.
                paymentMethod = ShowPaymentMethodPicker();
                if (string.IsNullOrWhiteSpace(paymentMethod))
                    return;
                if (paymentMethod == "bank_transfer")
                {
                    // Bank transfer also opens the proof picker in payment mode; cancelling
                    // it aborts, and its result decides whether the yes/no confirmation below is
                    // still shown.
                    var transferResult = await ShowTransferProofPickerAsync(forPayment: true);
                    if (transferResult.Cancelled)
                        return;

                    transferProofPayload = transferResult.Payload;
                    requireConfirm = transferResult.RequireConfirm;
                }
            }

            // The confirmation is skipped only when the transfer picker cleared requireConfirm;
            // cancellation always asks.
            if (requireConfirm)
            {
                if (MessageBox.Show($"Xác nhận {label}?", "Xác nhận", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
            try
            {
                await _api.UpdateOrderStatusAsync(EditingOrder.order_id, status, paymentMethod, transferProofPayload, EditingOrder.branch_id);
                EditingOrder.status = status;
                // After the API succeeds, the local order and its snapshot, created if missing,
                // are updated to match, so bound properties reflect the new state before the form
                // closes.
                EditingOrder.snapshot ??= new OrderSnapshot();
                EditingOrder.snapshot.status = status;
                // An earlier payment method is kept when none was chosen, as on cancellation.
                if (!string.IsNullOrWhiteSpace(paymentMethod))
                    EditingOrder.snapshot.payment_method = paymentMethod;
                // The proof is replaced or cleared: without a payload, as on cash or cancel,
                // transfer_proof becomes null.
                EditingOrder.snapshot.transfer_proof = transferProofPayload == null
                    ? null
                    : new OrderTransferProof
                    {
                        file_id = transferProofPayload.fileId,
                        file_name = transferProofPayload.fileName,
                        uploaded_at = DateTime.TryParse(transferProofPayload.uploadedAt, out var uploadedAt) ? uploadedAt : DateTime.Now
                    };
                OnPropertyChanged(nameof(IsOrderFinalized));
                OnPropertyChanged(nameof(ShowOrderPaymentMethod));
                OnPropertyChanged(nameof(OrderPaymentMethodLabel));
                OnPropertyChanged(nameof(CanManageOrderTransferProof));
                OnPropertyChanged(nameof(HasOrderTransferProof));
                OnPropertyChanged(nameof(OrderTransferProofActionLabel));
                OnPropertyChanged(nameof(CanChangeOrderStatus));
                ShowToast(label + " thành công", false);
                CloseOrderCreate();
                EditingOrder = null;
                await LoadOrdersFirstPageAsync();
            }
            catch (Exception ex)
            {
                ShowToast("Không cập nhật trạng thái: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Shows a modal method picker and returns the chosen method code, or null when it is
        /// cancelled or closed.
        /// </summary>
        private string? ShowPaymentMethodPicker()
        {
            var methods = new[]
            {
                ("cash", "Tiền mặt"),
                ("bank_transfer", "Chuyển khoản"),
                ("card", "Thẻ"),
                ("other", "Khác")
            };
            // Cash is preselected, so confirming without clicking a card returns "cash".
            var picker = new PaymentMethodPicker { selectedMethod = methods[0].Item1 };
            var methodGrid = new UniformGrid
            {
                Columns = 2,
                Rows = 2,
                Margin = new Thickness(0, 16, 0, 0)
            };

            // Every card is registered with the picker, and clicking one sets the picker's
            // selectedMethod, which is the value this method returns.
            foreach (var method in methods)
            {
                var card = picker.CreateCard(method);
                card.Margin = new Thickness(0, 0, 12, 12);
                methodGrid.Children.Add(card);
            }
            // Adjusts the 2x2 grid margins so the right column has no right gap and the bottom row
            // no bottom gap, leaving even 12-pixel gutters between cards.
            if (methodGrid.Children.Count >= 2)
            {
                ((Border)methodGrid.Children[1]).Margin = new Thickness(0, 0, 0, 12);
                ((Border)methodGrid.Children[3]).Margin = new Thickness(0, 0, 0, 0);
                ((Border)methodGrid.Children[2]).Margin = new Thickness(0, 0, 12, 0);
            }
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Chọn phương thức thanh toán",
                FontWeight = FontWeights.Bold,
                FontSize = 18,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42))
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Thông tin này sẽ được lưu vào đơn hàng đã thanh toán.",
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139))
            });
            panel.Children.Add(methodGrid);

            var cancelButton = new Button
            {
                Content = "Hủy",
                Width = 104,
                Height = 38,
                Margin = new Thickness(0, 0, 10, 0),
                IsCancel = true
            };
            var okButton = new Button
            {
                Content = "Xác nhận",
                Width = 120,
                Height = 38,
                IsDefault = true
            };

            // The borderless, transparent window takes the main window's current size, or 1100x760
            // when it is not yet measured, so its dimmed background covers the app with a centred
            // 440-wide card.
            var dialog = new Window
            {
                Width = System.Windows.Application.Current?.MainWindow?.ActualWidth > 0
                    ? System.Windows.Application.Current.MainWindow.ActualWidth
                    : 1100,
                Height = System.Windows.Application.Current?.MainWindow?.ActualHeight > 0
                    ? System.Windows.Application.Current.MainWindow.ActualHeight
                    : 760,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ShowInTaskbar = false,
                Owner = System.Windows.Application.Current?.MainWindow,
                Background = System.Windows.Media.Brushes.Transparent,
                Content = new Grid
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 15, 23, 42)),
                    Children =
                    {
                        new Border
                        {
                            Width = 440,
                            MaxWidth = 440,
                            Padding = new Thickness(22),
                            Background = System.Windows.Media.Brushes.White,
                            CornerRadius = new CornerRadius(18),
                            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                            BorderThickness = new Thickness(1),
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                            Child = new Grid
                            {
                                RowDefinitions =
                                {
                                    new RowDefinition { Height = GridLength.Auto },
                                    new RowDefinition { Height = GridLength.Auto },
                                    new RowDefinition { Height = GridLength.Auto }
                                }
                            }
                        }
                    }
                }
            };

            // The match mirrors the tree built just above, so it succeeds, and fills the card's
            // three rows with the content panel, a divider and the button footer.
            if (dialog.Content is Grid root &&
                root.Children[0] is Border border &&
                border.Child is Grid borderContent)
            {
                borderContent.Children.Add(panel);
                Grid.SetRow(panel, 0);

                var divider = new Border
                {
                    Height = 1,
                    Margin = new Thickness(0, 18, 0, 18),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240))
                };
                borderContent.Children.Add(divider);
                Grid.SetRow(divider, 1);

                var footer = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                footer.Children.Add(cancelButton);
                footer.Children.Add(okButton);
                borderContent.Children.Add(footer);
                Grid.SetRow(footer, 2);
            }

            // Cancel is also the IsCancel button and OK the IsDefault button, so Esc and Enter end
            // the dialog the same way as the clicks.
            picker.dialog = dialog;
            cancelButton.Click += picker.OnCancelClick;
            okButton.Click += picker.OnConfirmClick;
            // Styles every card once, so the preselected method shows as chosen.
            picker.RefreshCardStyles();

            // ShowDialog blocks until a button or Esc closes the window; any result other than
            // true returns null.
            return dialog.ShowDialog() == true ? picker.selectedMethod : null;
        }
    }
}
