/*
 * Loads and shapes the data behind the sales reports, the table, category and product lists, the
 * paged order list and the order-entry pickers. Each loader checks sign-in and that its tab is
 * shown, calls the API service, and swaps in a new ObservableCollection rather than editing the
 * old one. Failures are caught, the affected lists are emptied or reset to default choices, and a
 * toast shows the message. The order-entry category loader fills only its own choices and leaves
 * Categories to the category tab. Order paging keeps its position in
 * ordersCurrentPage and HasMoreOrders between calls.
 */
using AppWin.Models;
using AppWin.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ── BÁO CÁO ──────────────────────────────────────────────────────────

    private async Task LoadReportsAsync()
    {
        // Report rows are only built while the reports module is the selected one, so switching
        // away skips the work entirely.
        if (!IsAuthenticated || !ShowReportsTab || SelectedModule != "reports") return;
        // IsReportLoading guards against overlapping runs; a second call while one is awaiting
        // orders returns at once instead of queuing.
        if (IsReportLoading) return;

        IsReportLoading = true;
        try
        {
            // Reset tất cả
            ReportProductRows = new ObservableCollection<ProductSalesRow>();
            // Every collection and total is cleared before the await, so the view never shows rows
            // from the previous report while the new orders load.
            ReportDailyRows = new ObservableCollection<DailySalesRow>();
            ReportMonthlyRows = new ObservableCollection<MonthlySalesRow>();
            ReportTotalRevenue = 0;
            ReportTotalOrders = 0;
            ReportTotalItems = 0;
            ReportAverageOrder = 0;

            // All three report kinds share the same order list; only the grouping below depends on
            // SelectedReportKey.
            var orders = await LoadReportOrdersAsync();

            // Tính summary
            ReportTotalOrders = orders.Count;
            // With no orders the sum is 0 and the average falls back to 0 instead of dividing by
            // zero.
            ReportTotalRevenue = orders.Sum(o => o.total_amount);
            ReportAverageOrder = ReportTotalOrders > 0
                ? ReportTotalRevenue / ReportTotalOrders
                : 0;

            // Tab hiện tại
            if (SelectedReportKey == "report-sales")
            {
                // Orders are grouped by the date part of created_at, so two orders at 09:00 and
                // 21:00 on the same day form one row whose average is their summed total divided
                // by 2.
                var daily = orders
                    .GroupBy(o => o.created_at.Date)
                    .Select(g => new DailySalesRow
                    {
                        Date = g.Key,
                        Revenue = g.Sum(o => o.total_amount),
                        Orders = g.Count(),
                        AverageOrder = g.Count() > 0 ? g.Sum(o => o.total_amount) / g.Count() : 0
                    })
                    .OrderBy(x => x.Date)
                    .ToList();

                // Only the collection for the active report kind is filled; the other two stay
                // empty from the reset above.
                ReportDailyRows = new ObservableCollection<DailySalesRow>(daily);
            }
            else if (SelectedReportKey == "report-monthly")
            {
                // The group key is the first day of the order's month, so every order in a month
                // collapses to one row.
                var monthly = orders
                    .GroupBy(o => new DateTime(o.created_at.Year, o.created_at.Month, 1))
                    .Select(g => new MonthlySalesRow
                    {
                        Month = g.Key,
                        Revenue = g.Sum(o => o.total_amount),
                        Orders = g.Count()
                    })
                    .OrderBy(x => x.Month)
                    .ToList();

                ReportMonthlyRows = new ObservableCollection<MonthlySalesRow>(monthly);
            }
            else // report-items
            {
                // Orders with no snapshot or no items contribute nothing, so item totals can be
                // lower than ReportTotalRevenue.
                var items = orders.SelectMany(o => o.snapshot?.items ?? new List<OrderItem>()).ToList();
                // ReportTotalItems is only set on this branch; on the daily and monthly reports it
                // stays at the 0 set by the reset.
                ReportTotalItems = items.Sum(i => i.quantity);

                // Shares are measured against the sum of line totals, not against
                // ReportTotalRevenue, so they stay relative to item revenue.
                decimal totalRevenue = items.Sum(i => i.line_total);

                var products = items
                    .GroupBy(i => i.product_id)
                    .Select(g =>
                    {
                        // For each product_id, revenue and quantity are summed across every order
                        // that sold it.
                        decimal revenue = g.Sum(i => i.line_total);
                        int qty = g.Sum(i => i.quantity);
                        // Name and category come from the first item in the group, with the
                        // numeric product id as the name fallback; a product at 250 of 1000 total
                        // revenue gets SharePercent 25.00, rounded to two decimals.
                        return new ProductSalesRow
                        {
                            Name = g.First().product_name ?? g.Key.ToString(),
                            Category = g.First().category_name ?? string.Empty,
                            Quantity = qty,
                            Revenue = revenue,
                            AveragePrice = qty > 0 ? revenue / qty : 0,
                            SharePercent = totalRevenue > 0
                                 ? Math.Round((revenue / totalRevenue) * 100, 2)
                                 : 0
                        };
                    })
                    .OrderByDescending(r => r.Revenue)
                    .ToList();

                // Rows are sorted by revenue, highest first.
                ReportProductRows = new ObservableCollection<ProductSalesRow>(products);
            }
        }
        catch (Exception ex)
        {
            ShowToast("Không tải được báo cáo: " + ex.Message, true);
        }
        finally
        {
            // The flag is cleared in finally so a failed load does not block every later report
            // request.
            IsReportLoading = false;
        }
    }



    private async Task LoadTablesAsync()
    {
        // Tables are gathered from every known branch, not just the selected one.
        if (!IsAuthenticated || !ShowTablesTab) return;
        try
        {
            // Only positive, distinct branch ids are queried; if Branches yields none, the
            // selected branch is used as the single source.
            var branchIds = Branches
                .Select(b => b.branch_id)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            if (branchIds.Count == 0)
            {
                var selectedBranchId = SelectedBranch?.branch_id ?? 0;
                if (selectedBranchId > 0)
                    branchIds.Add(selectedBranchId);
            }
            var merged = new List<Table>();
            // With no usable branch id at all, one unfiltered call is made instead.
            if (branchIds.Count == 0)
            {
                merged = await _api.GetTablesAsync();
            }
            else
            {
                foreach (var branchId in branchIds)
                {
                    var tables = await _api.GetTablesAsync(branchId);
                    foreach (var table in tables)
                    {
                        // A table returned by more than one branch is kept once, using the copy
                        // from the first branch that returned it.
                        if (!merged.Any(t => t.table_id == table.table_id))
                            merged.Add(table);
                    }
                }
            }

            allTables = merged;
            // allTables holds the full merged list; ApplyTableFilters derives what the view shows
            // from it.
            ApplyTableFilters();
        }
        catch (Exception ex)
        {
            // On failure the source list, the shown list and the selection are all cleared so no
            // stale table stays selected.
            allTables = new List<Table>();
            Tables = new ObservableCollection<Table>();
            SelectedTable = null;
            ShowToast("Không tải được bàn: " + ex.Message, true);
        }
    }

    private async Task LoadOrderFilterTablesAsync()
    {
        // Builds the table picker for the order filter from the selected branch only, passing null
        // for the branch when none is selected.
        if (!IsAuthenticated || !ShowOrdersTab) return;
        // The flag stays true while the choices and SelectedTable are replaced, and is cleared in
        // finally before the orders reload below.
        isLoadingOrderFilterTables = true;
        try
        {
            var branchId = SelectedBranch?.branch_id ?? 0;
            var tables = await _api.GetTablesAsync(branchId <= 0 ? null : branchId);
            // Only active tables are listed, sorted by name ignoring case in the current culture.
            tables = tables.Where(IsTableActive)
                           .OrderBy(t => t.name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                           .ToList();

            // The picker always starts with two fixed entries: id 0 labeled "Tất cả" and id -1
            // labeled "Mua về", followed by the real tables.
            var choices = new List<Table>
            {
                new Table { table_id = 0, name = "Tất cả" }
            };
            choices.Add(new Table { table_id = -1, name = "Mua về", branch_id = branchId });
            choices.AddRange(tables);

            OrderTableChoices = new ObservableCollection<Table>(choices);

            // A selection that no longer exists among the new choices falls back to the first
            // entry, the id 0 choice.
            if (SelectedTable == null || !choices.Any(t => t.table_id == SelectedTable.table_id))
                SelectedTable = choices.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // On failure the picker keeps only the two fixed entries so the filter still has
            // something to select.
            OrderTableChoices = new ObservableCollection<Table>
            {
                new Table { table_id = 0, name = "Tất cả" },
                new Table { table_id = -1, name = "Mua về" }
            };
            SelectedTable = OrderTableChoices.FirstOrDefault();
            ShowToast("Không tải được bàn: " + ex.Message, true);
        }
        finally
        {
            isLoadingOrderFilterTables = false;
        }

        // Orders reload only after the flag is cleared, and only while the orders module is
        // selected, whether or not the table load succeeded.
        if (SelectedModule == "orders")
            LoadOrdersCommand.Execute(null);
    }

    private async Task LoadCategoriesAsync()
    {
        if (!IsAuthenticated || !ShowCategoriesTab) return;
        try
        {
            // Same branch gathering and de-duplication as the table loader, keyed on category_id.
            var branchIds = Branches
                .Select(b => b.branch_id)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            if (branchIds.Count == 0)
            {
                var selectedBranchId = SelectedBranch?.branch_id ?? 0;
                if (selectedBranchId > 0)
                    branchIds.Add(selectedBranchId);
            }

            var merged = new List<AppWin.Models.Category>();
            if (branchIds.Count == 0)
            {
                merged = await _api.GetCategoriesAsync();
            }
            else
            {
                foreach (var branchId in branchIds)
                {
                    var categories = await _api.GetCategoriesAsync(branchId);
                    foreach (var category in categories)
                    {
                        if (!merged.Any(c => c.category_id == category.category_id))
                            merged.Add(category);
                    }
                }
            }

            allCategories = merged;
            // The product form's category choices depend on allCategories, so they are rebuilt
            // after every load, including the failure path.
            ApplyCategoryFilters();
            RefreshProductCategoryChoices();
        }
        catch (Exception ex)
        {
            allCategories = new List<AppWin.Models.Category>();
            Categories = new ObservableCollection<AppWin.Models.Category>();
            RefreshProductCategoryChoices();
            ShowToast("Không tải được danh mục: " + ex.Message, true);
        }
    }

    private int? GetEffectiveProductBranchId()
    {
        // A positive product filter branch wins; otherwise the first branch's id is used, which is
        // null when there are no branches.
        if (ProductFilterBranchId > 0) return ProductFilterBranchId;
        return Branches.FirstOrDefault()?.branch_id;
    }

    private void RefreshProductCategoryChoices()
    {
        var branchId = GetEffectiveProductBranchId();
        var source = allCategories.AsEnumerable();
        // A null or non-positive branch id leaves categories from all branches in the list.
        if (branchId.HasValue && branchId.Value > 0)
            source = source.Where(c => c.branch_id == branchId.Value);

        // A category with no status counts as active; any other status is left out.
        source = source
            .Where(c => string.Equals(c.status ?? "active", "active", StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);

        // Entry 0 is the catch-all choice, so a filter id of 0 means no category filter.
        ProductCategoryChoices = new ObservableCollection<SelectionItem<int>>
        {
            new(0, "Danh mục: tất cả")
        };
        foreach (var c in source)
            ProductCategoryChoices.Add(new SelectionItem<int>(c.category_id, c.name ?? c.category_id.ToString()));

        // If the chosen category is gone from the rebuilt list, the filter resets to 0.
        if (!ProductCategoryChoices.Any(c => c.Id == ProductFilterCategoryId))
            ProductFilterCategoryId = 0;

        // Both notifications are raised even when the id did not change, after the choice list has
        // been replaced.
        OnPropertyChanged(nameof(ProductFilterCategoryId));
        OnPropertyChanged(nameof(ProductCategoryOptions));
    }

    private async Task LoadProductsAsync()
    {
        if (!IsAuthenticated || !ShowProductsTab) return;
        try
        {
            var branchId = GetEffectiveProductBranchId();
            // A filter id of 0 or below and a blank search are sent as null, meaning no filter.
            int? categoryId = ProductFilterCategoryId <= 0 ? null : ProductFilterCategoryId;
            var search = string.IsNullOrWhiteSpace(ProductFilterSearch) ? null : ProductFilterSearch;
            var products = await _api.GetProductsAsync(branchId, categoryId, search);
            Products = new ObservableCollection<Product>(products);
            // The product being edited is re-found by id in the fresh list; if it no longer comes
            // back, EditingProduct becomes null.
            if (EditingProduct != null)
                EditingProduct = Products.FirstOrDefault(p => p.product_id == EditingProduct.product_id);
        }
        catch (Exception ex)
        {
            Products = new ObservableCollection<Product>();
            ShowToast("Không tải được hàng hóa: " + ex.Message, true);
        }
    }

    private Task LoadOrdersFirstPageAsync() => LoadOrdersAsync(reset: true);

    private Task LoadMoreOrdersAsync() => LoadOrdersAsync(reset: false);

    private void UpdateOrderSummaryCards(OrderResponse? response = null)
    {
        // The counts already loaded are kept as a fallback in case the server summary is missing
        // or looks empty.
        var loaded = Orders?.ToList() ?? new List<Order>();
        if (response?.summary != null)
        {
            // A positive summary orderCount overrides the response total; otherwise the response
            // total is used.
            OrdersTotal = response.summary.orderCount > 0 ? response.summary.orderCount : response.total;
            var summaryActive = response.summary.activeCount;
            var summaryPaid = response.summary.paidCount;
            var summaryCanceled = response.summary.canceledCount;
            // A summary with all counts at zero while orders are on screen is treated as empty,
            // and the counts are taken from the loaded orders instead.
            var summaryLooksEmpty = OrdersTotal <= 0
                && summaryActive == 0
                && summaryPaid == 0
                && summaryCanceled == 0
                && loaded.Count > 0;

            if (!summaryLooksEmpty)
            {
                OrdersActiveCount = summaryActive;
                OrdersPaidCount = summaryPaid;
                OrdersCanceledCount = summaryCanceled;
                return;
            }
        }

        // The fallback only counts loaded pages, so with more pages on the server these numbers
        // can be below the true totals.
        OrdersActiveCount = loaded.Count(o => string.Equals(o.status, "active", StringComparison.OrdinalIgnoreCase));
        OrdersPaidCount = loaded.Count(o => string.Equals(o.status, "paid", StringComparison.OrdinalIgnoreCase));
        OrdersCanceledCount = loaded.Count(o => string.Equals(o.status, "canceled", StringComparison.OrdinalIgnoreCase));
    }

    private async Task LoadOrdersAsync(bool reset)
    {
        if (!IsAuthenticated || !ShowOrdersTab) return;
        // Load-more does nothing while a page is already loading or when the last page has been
        // reached; a reset always runs.
        if (!reset && (IsLoadingMoreOrders || !HasMoreOrders)) return;

        try
        {
            if (reset)
            {
                // A reset restarts at page 1 and reopens paging; it does not raise
                // IsLoadingMoreOrders.
                ordersCurrentPage = 1;
                HasMoreOrders = true;
            }
            else
            {
                IsLoadingMoreOrders = true;
            }

            DateTime? start = StartDate?.Date;
            // The end date is pushed to the last tick of that local day, so an end date equal to
            // the start date still covers the whole day.
            DateTime? end = EndDate?.Date.AddDays(1).AddTicks(-1);

            // Dates go out as UTC round-trip ("o") strings; blank status, payment and code filters
            // are sent as null and the code is trimmed; tableId is the table filter's id, 0 for all.
            var filter = new OrderFilter
            {
                branchId = SelectedBranch?.branch_id ?? 0,
                tableId = SelectedTable?.table_id ?? 0,
                startDate = start?.ToUniversalTime().ToString("o"),
                endDate = end?.ToUniversalTime().ToString("o"),
                status = string.IsNullOrWhiteSpace(OrderStatusFilter) ? null : OrderStatusFilter,
                paymentMethod = string.IsNullOrWhiteSpace(OrderPaymentMethodFilter) ? null : OrderPaymentMethodFilter,
                orderCode = string.IsNullOrWhiteSpace(OrderIdFilter) ? null : OrderIdFilter.Trim(),
                page = ordersCurrentPage,
                limit = OrdersPageSize
            };

            var response = await _api.GetOrdersAsync(filter);
            var pageItems = response.data ?? new List<Order>();

            if (reset)
            {
                // A reset replaces the list and selects its first order, or none when the page is
                // empty.
                Orders = new ObservableCollection<Order>(pageItems);
                SelectedOrder = Orders.Count > 0 ? Orders[0] : null;
            }
            else
            {
                // Load-more skips orders whose id is already listed, so an overlapping page does
                // not create duplicates.
                var existing = new HashSet<int>(Orders.Select(o => o.order_id));
                foreach (var item in pageItems)
                {
                    if (existing.Contains(item.order_id)) continue;
                    Orders.Add(item);
                }
            }

            OrdersTotal = response.total;
            // The summary can overwrite the OrdersTotal just set from the response.
            UpdateOrderSummaryCards(response);

            // More pages are assumed only when this page was full and the total is unknown or not
            // yet reached; with page size 20, a full page bringing the list to 40 of 45 keeps
            // paging and moves to page 3.
            HasMoreOrders = pageItems.Count >= OrdersPageSize && (OrdersTotal <= 0 || Orders.Count < OrdersTotal);
            if (HasMoreOrders)
                ordersCurrentPage++;
        }
        catch (Exception ex)
        {
            // A failure on any page, including load-more, empties the list and stops paging until
            // the next reset.
            Orders = new ObservableCollection<Order>();
            SelectedOrder = null;
            UpdateOrderSummaryCards();
            HasMoreOrders = false;
            ShowToast("Không tải được đơn hàng: " + ex.Message, true);
        }
        finally
        {
            IsLoadingMoreOrders = false;
        }
    }

    private async Task LoadOrderCategoriesAsync()
    {
        if (!IsAuthenticated) return;
        try
        {
            // Only active categories of the order form's branch are requested.
            var categories = await _api.GetCategoriesAsync(OrderFormBranchId, "active");
            OrderCategoryChoices = new ObservableCollection<SelectionItem<int>>
            {
                new(0, "Tất cả")
            };
            foreach (var c in categories)
                OrderCategoryChoices.Add(new SelectionItem<int>(c.category_id, c.name ?? c.category_id.ToString()));

            // A category filter that is not among the new choices resets to the catch-all id 0.
            if (!OrderCategoryChoices.Any(c => c.Id == OrderFilterCategoryId))
                OrderFilterCategoryId = 0;
            OnPropertyChanged(nameof(OrderFilterCategoryId));
        }
        catch (Exception ex)
        {
            OrderCategoryChoices = new ObservableCollection<SelectionItem<int>>
            {
                new(0, "Tất cả")
            };
            OrderFilterCategoryId = 0;
            OnPropertyChanged(nameof(OrderFilterCategoryId));
            ShowToast("Không tải được danh mục: " + ex.Message, true);
        }
    }

    private async Task LoadOrderProductsAsync()
    {
        // Products for the order form load only while the create-order form is open.
        if (!IsAuthenticated || !IsOrderCreateOpen) return;
        try
        {
            var branchId = OrderFormBranchId;
            int? categoryId = OrderFilterCategoryId <= 0 ? null : OrderFilterCategoryId;
            var search = string.IsNullOrWhiteSpace(OrderFilterSearch) ? null : OrderFilterSearch;
            var products = await _api.GetProductsAsync(branchId, categoryId, search);
            // Only products whose status is exactly "active", ignoring case, are offered; a
            // product with no status is left out.
            OrderProducts = new ObservableCollection<Product>(
                products.Where(p => string.Equals(p.status, "active", StringComparison.OrdinalIgnoreCase))
            );
        }
        catch (Exception ex)
        {
            OrderProducts = new ObservableCollection<Product>();
            ShowToast("Không tải được hàng hóa: " + ex.Message, true);
        }
    }
}
