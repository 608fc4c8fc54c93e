/*
 * Back-office editing logic for branches, tables, categories, products and staff accounts, held in
 * one partial view model. Each entity has form fields filled by a Set…Form method and an
 * open/close modal pair. Save and delete methods call _api, reload the list, then reset or close
 * the form, and they do nothing unless IsAuthenticated is true. Filter methods rebuild the bound
 * collection from an unfiltered list and then re-point the item being edited at the new instance.
 * Staff accounts are edited through selection lists whose ticked ids become the request payload,
 * and every outcome is reported through ShowToast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppWin.Models;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows;
using AppWin.Services;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Turns the staff form into a request: blank optional text fields become null rather than
    /// empty strings, and an empty role level falls back to "staff". roleIds is left null, so only
    /// branch and scope ticks are carried.
    /// </summary>
    private PermissionUserPayload BuildUserPayload()
    {
        var branchIds = GetSelectedIds(BranchChoices);
        var scopes = GetSelectedIds(ScopeChoices);

        return new PermissionUserPayload
        {
            username = UserUsername,
            password = string.IsNullOrWhiteSpace(UserPassword) ? null : UserPassword,
            fullName = UserFullName,
            phone = string.IsNullOrWhiteSpace(UserPhone) ? null : UserPhone,
            email = string.IsNullOrWhiteSpace(UserEmail) ? null : UserEmail,
            roleLevel = string.IsNullOrWhiteSpace(UserRoleLevel) ? "staff" : UserRoleLevel,
            branchIds = branchIds.ToArray(),
            roleIds = null,
            scopes = scopes.ToArray()
        };
    }

    /// <summary>
    /// At least one branch must be ticked before anything is sent. EditingUserId decides update
    /// versus create: on update a blank password goes as null, on create it is refused.
    /// </summary>
    private async Task SaveUserAsync()
    {
        if (!IsAuthenticated) return;

        try
        {
            var selectedBranches = GetSelectedIds(BranchChoices);
            if (selectedBranches.Count == 0)
            {
                ShowToast("Vui lòng chọn Chi nhánh", isError: true);
                return;
            }

            if (EditingUserId.HasValue)
            {
                var payload = BuildUserPayload();
                payload.password = string.IsNullOrWhiteSpace(payload.password) ? null : payload.password;
                await _api.UpdatePermissionUserAsync(EditingUserId.Value, payload);
            }
            else
            {
                var payload = BuildUserPayload();
                // The thrown message is caught below and shown as an error toast with the
                // save-error prefix, so no request is made.
                if (string.IsNullOrWhiteSpace(payload.password)) throw new Exception("Mật khẩu không được trống khi tạo mới");
                await _api.CreatePermissionUserAsync(payload);
            }

            ShowToast("Lưu tài khoản phân quyền thành công");
            // The list is reloaded before the form is reset, and the modal closes only after both
            // succeed; any failure leaves the modal open with the typed values intact.
            await LoadPermissionsAsync();
            ResetUserForm();
            IsUserModalOpen = false;
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi lưu tài khoản: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Ticks modulo 90000 gives 0–89999, so the result is always five digits between 10000 and
    /// 99999; for example, ticks ending in 123456 give 33456, then 43456.
    /// </summary>
    private static string GenerateUserCode()
    {
        return (10000 + (DateTime.Now.Ticks % 90000)).ToString();
    }

    /// <summary>
    /// Returns the form to create mode with a fresh generated username. Roles are cleared and then
    /// all re-ticked by SetStaffRoleDefault, so a new account starts with every role selected.
    /// IsEditingUser and UserModalTitle are computed, so they are raised by hand after
    /// EditingUserId changes.
    /// </summary>
    private void ResetUserForm()
    {
        EditingUserId = null;
        UserUsername = GenerateUserCode();
        UserPassword = string.Empty;
        UserFullName = string.Empty;
        UserPhone = string.Empty;
        UserEmail = string.Empty;
        UserRoleLevel = "staff";
        SetSelections(BranchChoices, Array.Empty<int>());
        SetSelections(RoleChoices, Array.Empty<int>());
        SetStaffRoleDefault();
        SetSelections(ScopeChoices, Array.Empty<string>());
        SelectedUser = null;
        OnPropertyChanged(nameof(IsEditingUser));
        OnPropertyChanged(nameof(UserModalTitle));
        UserFormResetRequested?.Invoke();
    }

    private void OpenUserCreate()
    {
        ResetUserForm();
        IsUserModalOpen = true;
    }

    /// <summary>
    /// Sets SelectedUser and opens the modal; the form fields are not filled here.
    /// </summary>
    private void OpenUserEdit(PermissionUser? user)
    {
        if (user == null) return;
        SelectedUser = user;
        IsUserModalOpen = true;
    }

    /// <summary>
    /// The modal closes first, then the form is reset, so reopening for create starts blank.
    /// </summary>
    private void CloseUserModal()
    {
        IsUserModalOpen = false;
        ResetUserForm();
    }

    /// <summary>
    /// Filters stack: branch, then search text. A branch filter of 0 or less means all branches,
    /// and users whose branch_ids is null drop out once a branch is chosen.
    /// </summary>
    private void ApplyPermissionUserFilters()
    {
        IEnumerable<PermissionUser> current = allPermissionUsers;

        if (PermissionFilterBranchId > 0)
        {
            current = current.Where(user => user.branch_ids?.Contains(PermissionFilterBranchId) == true);
        }

        if (!string.IsNullOrWhiteSpace(PermissionFilterSearch))
        {
            // The trimmed keyword is matched case-insensitively under the current culture against
            // username, full name, phone, branch text and scope text; any single match keeps the
            // user.
            var keyword = PermissionFilterSearch.Trim();
            current = current.Where(user =>
                (!string.IsNullOrWhiteSpace(user.username) &&
                 user.username.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(user.full_name) &&
                 user.full_name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(user.phone) &&
                 user.phone.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(user.branch_display) &&
                 user.branch_display.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(user.scope_display) &&
                 user.scope_display.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)));
        }

        Users = new ObservableCollection<PermissionUser>(current);

        // SelectedUser is re-pointed at the same user_id in the new collection, or becomes null if
        // the filter removed that user.
        if (SelectedUser != null)
        {
            SelectedUser = Users.FirstOrDefault(user => user.user_id == SelectedUser.user_id);
        }
    }

    /// <summary>
    /// Builds the comma-separated branch label for a user. Ids of 0 or less and duplicates are
    /// dropped, and ids not found in Branches are skipped. If no id is found at all, the raw ids
    /// are joined instead: [2, 2, 0, 5] with no known branches gives "2, 5".
    /// </summary>
    private string ResolvePermissionBranchDisplay(IEnumerable<int>? branchIds)
    {
        var normalizedBranchIds = (branchIds ?? Array.Empty<int>())
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        if (normalizedBranchIds.Count == 0)
        {
            return string.Empty;
        }

        var names = normalizedBranchIds
            .Select(id => Branches.FirstOrDefault(branch => branch.branch_id == id))
            .Where(branch => branch != null)
            .Select(branch => branch!.name ?? branch.code ?? branch.branch_id.ToString())
            .ToList();

        if (names.Count == 0)
        {
            return string.Join(", ", normalizedBranchIds);
        }

        return string.Join(", ", names);
    }

    /// <summary>
    /// Ticks every role choice rather than a specific one.
    /// </summary>
    private void SetStaffRoleDefault()
    {
        if (!RoleChoices.Any()) return;
        foreach (var role in RoleChoices)
        {
            role.IsSelected = true;
        }
    }

    /// <summary>
    /// Each item ends up ticked exactly when its Id is in the given set, so a null or empty
    /// argument clears every tick and duplicates in the argument are harmless.
    /// </summary>
    private void SetSelections<T>(ObservableCollection<SelectionItem<T>> items, IEnumerable<T>? selected)
    {
        var selectedSet = new HashSet<T>(selected ?? Array.Empty<T>());
        foreach (var item in items)
        {
            item.IsSelected = selectedSet.Contains(item.Id);
        }
    }

    /// <summary>
    /// Returns the ticked integer ids in the collection's own order; an empty list means nothing is
    /// ticked.
    /// </summary>
    private List<int> GetSelectedIds(ObservableCollection<SelectionItem<int>> items)
    {
        var result = new List<int>();
        foreach (var item in items)
        {
            if (item.IsSelected)
            {
                result.Add(item.Id);
            }
        }
        return result;
    }

    /// <summary>
    /// Same as the integer overload but for string-keyed choices such as scopes.
    /// </summary>
    private List<string> GetSelectedIds(ObservableCollection<SelectionItem<string>> items)
    {
        var result = new List<string>();
        foreach (var item in items)
        {
            if (item.IsSelected)
            {
                result.Add(item.Id);
            }
        }
        return result;
    }

    /// <summary>
    /// A null branch clears every field and leaves BranchFormId null, which puts the form in create
    /// mode. IsEditingBranch is raised because it is computed from BranchFormId.
    /// </summary>
    private void SetBranchForm(Branch? branch)
    {
        BranchFormId = branch?.branch_id;
        BranchFormName = branch?.name ?? string.Empty;
        BranchFormAddress = branch?.address ?? string.Empty;
        BranchFormDescription = branch?.description ?? string.Empty;
        OnPropertyChanged(nameof(IsEditingBranch));
    }

    /// <summary>
    /// A null table gives a create form with 4 seats and "active" status. A missing or non-positive
    /// branch falls back to GetDefaultFormBranchId.
    /// </summary>
    private void SetTableForm(Table? table)
    {
        TableFormId = table?.table_id;
        TableFormName = table?.name ?? string.Empty;
        TableFormCode = table?.code ?? string.Empty;
        TableFormSeats = table?.seats ?? 4;
        TableFormStatus = table?.status ?? "active";
        var branchId = table?.branch_id;
        if (!branchId.HasValue || branchId.Value <= 0)
        {
            branchId = GetDefaultFormBranchId();
        }
        TableFormBranchId = branchId;
        TableFormDescription = table?.description ?? string.Empty;
        OnPropertyChanged(nameof(IsEditingTable));
    }

    /// <summary>
    /// Only clears EditingTable and opens the modal; the form fields are not set here.
    /// </summary>
    private void OpenTableCreate()
    {
        EditingTable = null;
        IsTableModalOpen = true;
    }

    private void OpenTableEdit(Table? table)
    {
        if (table == null) return;
        EditingTable = table;
        IsTableModalOpen = true;
    }

    /// <summary>
    /// EditingTable is cleared after the modal closes, so the next open starts from no selected
    /// table.
    /// </summary>
    private void CloseTableModal()
    {
        IsTableModalOpen = false;
        EditingTable = null;
    }

    private void SetCategoryForm(Category? category)
    {
        CategoryFormId = category?.category_id;
        CategoryFormName = category?.name ?? string.Empty;
        // Parsed as category?.branch_id == 0 ? selected : (category?.branch_id ?? selected). A
        // category with branch 3 keeps 3; branch 0, or no category at all, takes SelectedBranch's
        // id, which may itself be null.
        CategoryFormBranchId = category?.branch_id == 0 ? SelectedBranch?.branch_id : category?.branch_id ?? SelectedBranch?.branch_id;
        CategoryFormDescription = category?.description ?? string.Empty;
        CategoryFormStatus = category?.status ?? "active";
        OnPropertyChanged(nameof(IsEditingCategory));
    }

    private void OpenCategoryCreate()
    {
        EditingCategory = null;
        IsCategoryModalOpen = true;
    }

    private void OpenCategoryEdit(Category? category)
    {
        if (category == null) return;
        EditingCategory = category;
        IsCategoryModalOpen = true;
    }

    private void CloseCategoryModal()
    {
        IsCategoryModalOpen = false;
        EditingCategory = null;
    }

    /// <summary>
    /// Stacks the branch, status and name filters over allTables. A table whose status is null
    /// counts as "active" when a status filter is applied.
    /// </summary>
    private void ApplyTableFilters()
    {
        IEnumerable<Table> current = allTables;

        if (TableFilterBranchId > 0)
        {
            current = current.Where(t => t.branch_id == TableFilterBranchId);
        }

        if (!string.IsNullOrWhiteSpace(TableFilterStatus))
        {
            // The status match is ordinal and ignores case, so "Active" matches a filter of
            // "active".
            current = current.Where(t => string.Equals(t.status ?? "active", TableFilterStatus, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(TableFilterSearch))
        {
            var keyword = TableFilterSearch.Trim();
            current = current.Where(t =>
                (t.name ?? string.Empty).Contains(keyword, StringComparison.CurrentCultureIgnoreCase));
        }

        Tables = new ObservableCollection<Table>(current.ToList());

        // Keeps EditingTable pointing at the instance in the rebuilt list, or null if it was
        // filtered out.
        if (EditingTable != null)
        {
            EditingTable = Tables.FirstOrDefault(t => t.table_id == EditingTable.table_id);
        }
    }

    /// <summary>
    /// Mirrors ApplyTableFilters for categories: a branch id of 0 or less means all, null status
    /// counts as "active", and search checks the name only.
    /// </summary>
    private void ApplyCategoryFilters()
    {
        IEnumerable<Category> current = allCategories;

        if (CategoryFilterBranchId > 0)
        {
            current = current.Where(c => c.branch_id == CategoryFilterBranchId);
        }

        if (!string.IsNullOrWhiteSpace(CategoryFilterStatus))
        {
            current = current.Where(c => string.Equals(c.status ?? "active", CategoryFilterStatus, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(CategoryFilterSearch))
        {
            var keyword = CategoryFilterSearch.Trim();
            current = current.Where(c =>
                (c.name ?? string.Empty).Contains(keyword, StringComparison.CurrentCultureIgnoreCase));
        }

        Categories = new ObservableCollection<Category>(current.ToList());

        if (EditingCategory != null)
        {
            EditingCategory = Categories.FirstOrDefault(c => c.category_id == EditingCategory.category_id);
        }
    }

    /// <summary>
    /// Prices are shown with thousands grouping in vi-VN format, so 25000 becomes "25.000".
    /// ParseCurrency strips those separators again when reading the value back.
    /// </summary>
    private void SetProductForm(Product? product)
    {
        ProductFormId = product?.product_id;
        ProductFormCategoryId = product?.category_id;
        ProductFormName = product?.name ?? string.Empty;
        if (product != null)
        {
            var culture = new System.Globalization.CultureInfo("vi-VN");
            ProductFormSalePrice = product.sale_price.ToString("N0", culture);
            ProductFormCostPrice = product.cost_price.ToString("N0", culture);
        }
        else
        {
            ProductFormSalePrice = "0";
            ProductFormCostPrice = "0";
        }
        ProductFormStockQuantity = product?.stock_quantity ?? 0;
        ProductFormImageUrl = product?.image_url ?? string.Empty;
        ProductFormDescription = product?.description ?? string.Empty;
        ProductFormStatus = product?.status ?? "active";
        // When no category is set, or it is 0, the first entry of ProductCategoryOptions is used
        // if that list is not empty.
        if (!ProductFormCategoryId.HasValue || ProductFormCategoryId == 0)
        {
            if (ProductCategoryOptions.Count > 0)
            {
                ProductFormCategoryId = ProductCategoryOptions[0].category_id;
            }
        }
        OnPropertyChanged(nameof(IsEditingProduct));
    }

    /// <summary>
    /// A category is filled in only when none is already chosen. It comes from the first entry of
    /// ProductCategoryOptions, the product branch's list the modal shows, or null if it is empty.
    /// </summary>
    private void OpenProductCreate()
    {
        EditingProduct = null;
        if (!ProductFormCategoryId.HasValue || ProductFormCategoryId == 0)
        {
            ProductFormCategoryId = ProductCategoryOptions.FirstOrDefault()?.category_id;
        }
        IsProductModalOpen = true;
    }

    private void OpenProductEdit(Product? product)
    {
        if (product == null) return;
        EditingProduct = product;
        IsProductModalOpen = true;
    }

    private void CloseProductModal()
    {
        IsProductModalOpen = false;
        EditingProduct = null;
    }

    /// <summary>
    /// Removes commas, dots, spaces and the đồng signs, then parses with invariant culture, so
    /// "25.000 ₫" gives 25000. Because both separators are removed, no fractional part survives.
    /// Blank input yields 0; unparseable input throws a FormatException.
    /// </summary>
    private decimal ParseCurrency(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0m;
        if (decimal.TryParse(value.Replace(",", "").Replace(".", "").Replace(" ", "").Replace("₫", "").Replace("đ", ""), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }
        throw new FormatException();
    }

    /// <summary>
    /// branch_id is 0 when no branch is being edited. Unlike tables and categories, no field is
    /// checked before sending. On success the list reloads and the form returns to create mode.
    /// </summary>
    private async Task SaveBranchAsync()
    {
        if (!IsAuthenticated) return;
        try
        {
            var branch = new Branch
            {
                branch_id = BranchFormId ?? 0,
                name = BranchFormName,
                address = string.IsNullOrWhiteSpace(BranchFormAddress) ? null : BranchFormAddress,
                description = string.IsNullOrWhiteSpace(BranchFormDescription) ? null : BranchFormDescription
            };
            await _api.SaveBranchAsync(branch);
            ShowToast("Lưu chi nhánh thành công");
            await LoadBranchesAsync();
            SetBranchForm(null);
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi lưu chi nhánh: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Runs only for an existing branch (id set and non-zero); after deletion the form is cleared.
    /// </summary>
    private async Task DeleteBranchAsync()
    {
        if (!IsAuthenticated || BranchFormId == null || BranchFormId == 0) return;
        try
        {
            await _api.DeleteBranchAsync(BranchFormId.Value);
            ShowToast("Đã xóa chi nhánh");
            await LoadBranchesAsync();
            SetBranchForm(null);
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi xóa chi nhánh: " + ex.Message, true);
        }
    }

    /// <summary>
    /// The branch must be positive and the name non-blank. Each failure shows its own toast and
    /// returns before any request is made.
    /// </summary>
    private async Task SaveTableAsync()
    {
        if (!IsAuthenticated) return;
        try
        {
            if (TableFormBranchId == null || TableFormBranchId.Value <= 0)
            {
                ShowToast("Vui lòng chọn chi nhánh", true);
                return;
            }
            if (string.IsNullOrWhiteSpace(TableFormName))
            {
                ShowToast("Vui lòng nhập tên bàn", true);
                return;
            }

            var table = new Table
            {
                table_id = TableFormId ?? 0,
                name = TableFormName,
                code = TableFormCode,
                seats = TableFormSeats,
                branch_id = TableFormBranchId.Value,
                description = string.IsNullOrWhiteSpace(TableFormDescription) ? null : TableFormDescription,
                status = string.IsNullOrWhiteSpace(TableFormStatus) ? "active" : TableFormStatus
            };

            // A returned table replaces any row with the same id and is inserted first, and
            // EditingTable points at it. A null result skips this and goes straight to the reload.
            var saved = await _api.SaveTableAsync(table, table.branch_id);
            if (saved != null)
            {
                var items = new ObservableCollection<Table>(Tables.Where(t => t.table_id != saved.table_id));
                items.Insert(0, saved);
                Tables = items;
                EditingTable = Tables.FirstOrDefault(t => t.table_id == saved.table_id);
            }

            ShowToast("Lưu bàn thành công");
            // The full reload follows the local insert and rebuilds Tables; closing the modal then
            // clears EditingTable.
            await LoadTablesAsync();
            CloseTableModal();
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi lưu bàn: " + ex.Message, true);
        }
    }

    private async Task DeleteTableAsync()
    {
        if (!IsAuthenticated || TableFormId == null || TableFormId == 0) return;
        try
        {
            // The branch id is passed as-is and may be null.
            await _api.DeleteTableAsync(TableFormId.Value, TableFormBranchId);
            ShowToast("Đã xóa bàn");
            await LoadTablesAsync();
            CloseTableModal();
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi xóa bàn: " + ex.Message, true);
        }
    }

    private async Task SaveCategoryAsync()
    {
        if (!IsAuthenticated) return;
        try
        {
            // A null or zero branch is rejected with a toast before the name is checked.
            if (CategoryFormBranchId == null || CategoryFormBranchId.Value == 0)
            {
                ShowToast("Vui lòng chọn chi nhánh", true);
                return;
            }
            if (string.IsNullOrWhiteSpace(CategoryFormName))
            {
                ShowToast("Vui lòng nhập tên danh mục", true);
                return;
            }
            var category = new Category
            {
                category_id = CategoryFormId ?? 0,
                name = CategoryFormName,
                branch_id = CategoryFormBranchId.Value,
                description = string.IsNullOrWhiteSpace(CategoryFormDescription) ? null : CategoryFormDescription,
                status = string.IsNullOrWhiteSpace(CategoryFormStatus) ? "active" : CategoryFormStatus
            };
            await _api.SaveCategoryAsync(category, category.branch_id);
            ShowToast("Lưu danh mục thành công");
            await LoadCategoriesAsync();
            CloseCategoryModal();
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi lưu danh mục: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Runs only for an existing category; on success the list reloads and the modal closes.
    /// </summary>
    private async Task DeleteCategoryAsync()
    {
        if (!IsAuthenticated || CategoryFormId == null || CategoryFormId == 0) return;
        try
        {
            await _api.DeleteCategoryAsync(CategoryFormId.Value, CategoryFormBranchId);
            ShowToast("Đã xóa danh mục");
            await LoadCategoriesAsync();
            CloseCategoryModal();
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi xóa danh mục: " + ex.Message, true);
        }
    }

    /// <summary>
    /// These read-only flags are true only for a positive id, so null or 0 means create mode; their
    /// setters raise change notifications by hand.
    /// </summary>
    public bool IsEditingBranch => BranchFormId.HasValue && BranchFormId.Value > 0;
    public bool IsEditingTable => TableFormId.HasValue && TableFormId.Value > 0;
    public bool IsEditingCategory => CategoryFormId.HasValue && CategoryFormId.Value > 0;
    public bool IsEditingProduct => ProductFormId.HasValue && ProductFormId.Value > 0;
    public bool IsEditingUser => EditingUserId.HasValue && EditingUserId.Value > 0;

    /// <summary>
    /// Red background for errors and green for success. The single timer is created on first use
    /// and reused afterwards.
    /// </summary>
    private void ShowToast(string message, bool isError = false)
    {
        ToastMessage = message;
        ToastBackground = isError ? "#ef4444" : "#16a34a";
        IsToastVisible = true;
        if (toastTimer == null)
        {
            toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // The tick hides the toast and stops the timer, so each start fires once.
            toastTimer.Tick += (_, _) =>
            {
                IsToastVisible = false;
                toastTimer?.Stop();
            };
        }
        // Stopping before starting restarts the 2.5-second countdown, so a newer message gets its
        // full display time instead of the rest of the previous one.
        toastTimer!.Stop();
        toastTimer.Start();
    }
}
