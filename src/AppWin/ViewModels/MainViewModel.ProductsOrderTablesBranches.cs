/*
 * Saves and deletes products, fills the table picker for the order form, and loads the branch list
 * for the main window. Each method returns early when the user is not signed in, calls the API
 * client, then rebuilds the bound collections and selections. Failures show an error message
 * instead of escaping the method. Product writes send the branch of the product's category, or
 * GetEffectiveProductBranchId when no category matches. The table loader uses the
 * orderTablesLoadVersion counter so that only the newest call changes state. Branch loading
 * filters by role, then repairs every dependent selection so none points at a branch that is no
 * longer listed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Printing;
using System.Windows;
using AppWin.Models;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Deletes the product being edited. A null or 0 ProductFormId means the form holds a new,
    /// unsaved product, so nothing is deleted.
    /// </summary>
    private async Task DeleteProductAsync()
    {
        if (!IsAuthenticated || ProductFormId is null or 0) return;

        try
        {
            // The branch comes from the product's category: the loaded product's category_id, else
            // the form's category, else GetEffectiveProductBranchId. For example, product 7 in
            // category 3 with branch_id 2 is deleted with branch 2.
            var product = Products.FirstOrDefault(p => p.product_id == ProductFormId.Value);
            var sourceCategory = allCategories.FirstOrDefault(c => c.category_id == (product?.category_id ?? ProductFormCategoryId ?? 0));
            var sourceBranchId = sourceCategory?.branch_id ?? GetEffectiveProductBranchId();
            await _api.DeleteProductAsync(ProductFormId.Value, sourceBranchId);
            ShowToast("Đã xóa hàng hóa");
            // The list reloads before the modal closes. If the reload throws, the modal stays open
            // and an error is shown, even though the delete already succeeded.
            await LoadProductsAsync();
            IsProductModalOpen = false;
            EditingProduct = null;
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi xóa hàng hóa: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: category, name, sale price, cost price, parsing, then the
    /// ranges. The first failing check shows its message and stops, so nothing is sent.
    /// </summary>
    private async Task SaveProductAsync()
    {
        if (!IsAuthenticated || !ShowProductsTab) return;

        if (ProductFormCategoryId is null or 0)
        {
            ShowToast("Vui lòng chọn danh mục", true);
            return;
        }

        if (string.IsNullOrWhiteSpace(ProductFormName))
        {
            ShowToast("Vui lòng nhập tên hàng hóa", true);
            return;
        }

        if (string.IsNullOrWhiteSpace(ProductFormSalePrice))
        {
            ShowToast("Vui lòng nhập giá bán", true);
            return;
        }

        if (string.IsNullOrWhiteSpace(ProductFormCostPrice))
        {
            ShowToast("Vui lòng nhập giá vốn", true);
            return;
        }

        decimal salePrice;
        decimal costPrice;
        // Any exception from either ParseCurrency call is reported as one format error for both
        // prices.
        try
        {
            salePrice = ParseCurrency(ProductFormSalePrice);
            costPrice = ParseCurrency(ProductFormCostPrice);
        }
        catch
        {
            ShowToast("Giá bán hoặc giá vốn không đúng định dạng", true);
            return;
        }

        if (salePrice < 0)
        {
            ShowToast("Giá bán không được nhỏ hơn 0", true);
            return;
        }

        if (costPrice < 0)
        {
            ShowToast("Giá vốn không được nhỏ hơn 0", true);
            return;
        }

        // A stock value of -1 passes this check, while -2 or lower is rejected.
        if (ProductFormStockQuantity < -1)
        {
            ShowToast("Tồn kho không hợp lệ", true);
            return;
        }

        try
        {
            // A null ProductFormId becomes product_id 0. Blank image or description text becomes
            // null, and a blank status defaults to "active". The prices travel as separate
            // arguments, not on the Product.
            var payload = new Product
            {
                product_id = ProductFormId ?? 0,
                category_id = ProductFormCategoryId!.Value,
                name = ProductFormName,
                stock_quantity = ProductFormStockQuantity,
                image_url = string.IsNullOrWhiteSpace(ProductFormImageUrl) ? null : ProductFormImageUrl,
                description = string.IsNullOrWhiteSpace(ProductFormDescription) ? null : ProductFormDescription,
                status = string.IsNullOrWhiteSpace(ProductFormStatus) ? "active" : ProductFormStatus
            };

            // The branch follows the selected category. It falls back to the effective branch when
            // the category is not in allCategories.
            var category = allCategories.FirstOrDefault(c => c.category_id == payload.category_id);
            await _api.SaveProductAsync(payload, salePrice, costPrice, category?.branch_id ?? GetEffectiveProductBranchId());
            ShowToast("Lưu hàng hóa thành công");
            await LoadProductsAsync();
            IsProductModalOpen = false;
            EditingProduct = null;
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi lưu hàng hóa: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Builds the table list only while the create-order form is open.
    /// </summary>
    private async Task LoadOrderTablesAsync()
    {
        if (!IsAuthenticated || !IsOrderCreateOpen)
        {
            return;
        }

        // The version is bumped before the branch check. That way, clearing the list for a missing
        // branch also voids any load still in flight.
        var loadVersion = ++orderTablesLoadVersion;
        if (OrderFormBranchId is null or <= 0)
        {
            OrderTables = new ObservableCollection<Table>();
            OrderFormTable = null;
            OrderFormTableId = null;
            return;
        }

        try
        {
            var branchTables = await _api.GetTablesAsync(OrderFormBranchId.Value);
            var currentOrderId = IsEditingOrder ? EditingOrder?.order_id : null;
            var activeTableIds = await GetActiveOrderTableIdsAsync(OrderFormBranchId.Value, currentOrderId);
            // Two awaits have passed by this point. If a newer call started meanwhile, this result
            // is discarded.
            if (loadVersion != orderTablesLoadVersion)
            {
                return;
            }

            var currentTableId = IsEditingOrder ? (EditingOrder?.table_id ?? OrderFormTableId) : null;
            var allowSelected = IsEditingOrder && currentTableId.HasValue;

            // Keeps active tables that no other active order occupies. The order being edited is
            // excluded from that lookup through currentOrderId, and the list is sorted by name,
            // ignoring case.
            var tableList = branchTables
                .Where(t => IsTableActive(t))
                .Where(t => !activeTableIds.Contains(t.table_id))
                .OrderBy(t => t.name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // When editing, the order's own table stays selectable even if it was filtered out. If
            // the API no longer returns it, a placeholder is built from the order's table_name or
            // the id.
            if (allowSelected && currentTableId.HasValue && !tableList.Any(t => t.table_id == currentTableId.Value))
            {
                var current = branchTables.FirstOrDefault(t => t.table_id == currentTableId.Value) ?? new Table
                {
                    table_id = currentTableId.Value,
                    branch_id = OrderFormBranchId.Value,
                    name = currentTableId.Value == -1 ? "Mua về" : (EditingOrder?.table_name ?? $"Bàn {currentTableId.Value}"),
                    seats = 0
                };
                tableList.Add(current);
            }

            // A row with table_id -1 (the takeaway entry) is always present. Because of it, the
            // list is never empty after a successful load.
            if (!tableList.Any(t => t.table_id == -1))
            {
                tableList.Add(new Table
                {
                    table_id = -1,
                    branch_id = OrderFormBranchId.Value,
                    name = "Mua về",
                    seats = 0,
                    status = "active"
                });
            }

            // Sorted again because the rows appended above landed at the end.
            tableList = tableList
                .OrderBy(t => t.name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            OrderTables = new ObservableCollection<Table>(tableList);

            // Editing keeps the order's table; a new order keeps the previous form choice. 0 means
            // no preference. For example, a new order whose table 5 is now occupied finds no match
            // and takes the first row by name.
            var desiredId = allowSelected && currentTableId.HasValue
                ? currentTableId.Value
                : (OrderFormTableId ?? 0);

            var selected = desiredId != 0
                ? OrderTables.FirstOrDefault(t => t.table_id == desiredId)
                : null;
            selected ??= OrderTables.FirstOrDefault();

            OrderFormTable = selected;
            OrderFormTableId = selected?.table_id;
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are ignored so they cannot wipe a newer list.
            if (loadVersion != orderTablesLoadVersion)
            {
                return;
            }

            OrderTables = new ObservableCollection<Table>();
            OrderFormTable = null;
            OrderFormTableId = null;
            ShowToast("Không tải được bàn: " + ex.Message, true);
        }
    }

    private async Task LoadBranchesAsync()
    {
        if (!IsAuthenticated) return;

        try
        {
            var branches = await _api.GetBranchesAsync();

            var visibleBranches = branches;
            // Non-admin roles with a non-empty allowedBranchIds see only those branches. Admins,
            // or an empty allow list, see every branch.
            if (!string.Equals(roleLevel, "admin", StringComparison.OrdinalIgnoreCase) && allowedBranchIds.Length > 0)
            {
                visibleBranches = branches
                    .Where(b => allowedBranchIds.Contains(b.branch_id))
                    .ToList();
            }

            Branches = new ObservableCollection<Branch>(visibleBranches);
            // The branch filter is shown only when there is more than one branch to choose from.
            ShowOrderBranchFilter = Branches.Count > 1;
            OrderBranchChoices = new ObservableCollection<Branch>(Branches);

            // A selection that is still visible is kept; otherwise the first branch is chosen, or
            // null when the list is empty.
            if (SelectedBranch is null || !Branches.Any(b => b.branch_id == SelectedBranch.branch_id))
            {
                SelectedBranch = Branches.FirstOrDefault();
            }

            if (EditingBranch is not null)
            {
                // Replaces EditingBranch with the reloaded instance, or null if that branch is no
                // longer visible.
                EditingBranch = Branches.FirstOrDefault(b => b.branch_id == EditingBranch.branch_id);
            }

            BranchChoices = new ObservableCollection<SelectionItem<int>>();
            foreach (var branch in Branches)
            {
                // Labels fall back from name to code to the numeric id, and every item starts
                // unselected.
                BranchChoices.Add(new SelectionItem<int>(
                    branch.branch_id,
                    branch.name ?? branch.code ?? branch.branch_id.ToString(),
                    false));
            }

            if (SelectedReportBranch is null || !Branches.Any(b => b.branch_id == SelectedReportBranch.branch_id))
            {
                SelectedReportBranch = Branches.FirstOrDefault();
            }

            OverviewBranchChoices = new ObservableCollection<Branch>(Branches);
            ShowOverviewBranchFilter = OverviewBranchChoices.Count > 1;

            if (SelectedOverviewBranch is null || !OverviewBranchChoices.Any(b => b.branch_id == SelectedOverviewBranch.branch_id))
            {
                SelectedOverviewBranch = OverviewBranchChoices.FirstOrDefault();
            }

            // An invalid settings branch is reset to the first branch. When the id stays valid,
            // SyncSettingsBranchForm refreshes the form with the reloaded data.
            if (SettingsBranchId is null || !Branches.Any(b => b.branch_id == SettingsBranchId.Value))
            {
                SettingsBranchId = Branches.FirstOrDefault()?.branch_id;
            }
            else
            {
                SyncSettingsBranchForm();
            }

            // The overview reloads only when that module is the one on screen.
            if (SelectedModule == "overview")
            {
                LoadOverviewCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            // Clears the lists and selections after a failure. BranchChoices, OrderBranchChoices,
            // SelectedReportBranch and EditingBranch keep their earlier values.
            Branches = new ObservableCollection<Branch>();
            OverviewBranchChoices = new ObservableCollection<Branch>();
            ShowOverviewBranchFilter = false;
            SelectedOverviewBranch = null;
            ShowOrderBranchFilter = false;
            SelectedBranch = null;
            SettingsBranchId = null;
            SettingsBranchName = string.Empty;
            SettingsBranchAddress = string.Empty;
            SettingsBranchDescription = string.Empty;
            ShowToast("Không tải được chi nhánh: " + ex.Message, true);
        }
    }
}
