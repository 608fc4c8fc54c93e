/*
 * The change hooks of the view model's observable properties. The CommunityToolkit source
 * generator calls each partial On<Property>Changed after the property takes a new value, so these
 * hooks start what a change implies: a replaced collection gets its change handler moved over,
 * an edited item fills its form, a filter rebuilds its list, a chosen branch or module loads its
 * data, a settings field is written to disk, and computed properties that read the changed value
 * are raised. Each hook only calls the method that already does the work.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using AppWin.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // === Replaced collections ===

    /// <summary>
    /// LoadBranchesAsync and ClearSession assign a new collection. The handler moves to it and runs
    /// once, so the branch filter lists and the selector flags follow the new branches.
    /// </summary>
    partial void OnBranchesChanged(ObservableCollection<Branch>? oldValue, ObservableCollection<Branch> newValue)
    {
        if (oldValue != null)
            oldValue.CollectionChanged -= OnBranchesCollectionChanged;
        newValue.CollectionChanged += OnBranchesCollectionChanged;
        OnBranchesCollectionChanged(newValue, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// ClearSession assigns a new cart; lines added to it must still reach the cart handlers.
    /// </summary>
    partial void OnOrderCartChanged(ObservableCollection<OrderCartItem>? oldValue, ObservableCollection<OrderCartItem> newValue)
    {
        if (oldValue != null)
            oldValue.CollectionChanged -= OrderCartCollectionChanged;
        newValue.CollectionChanged += OrderCartCollectionChanged;
        OrderCartCollectionChanged(newValue, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    // === Order form ===

    /// <summary>
    /// Every computed order property reads EditingOrder, so all of them are raised with it.
    /// </summary>
    partial void OnEditingOrderChanged(Order? value)
    {
        OnPropertyChanged(nameof(IsEditingOrder));
        OnPropertyChanged(nameof(OrderModalTitle));
        OnPropertyChanged(nameof(OrderSaveLabel));
        OnPropertyChanged(nameof(IsOrderFinalized));
        OnPropertyChanged(nameof(ShowOrderPaymentMethod));
        OnPropertyChanged(nameof(CanManageOrderTransferProof));
        OnPropertyChanged(nameof(HasOrderTransferProof));
        OnPropertyChanged(nameof(OrderTransferProofActionLabel));
        OnPropertyChanged(nameof(OrderPaymentMethodLabel));
        OnPropertyChanged(nameof(CanChangeOrderStatus));
        OnPropertyChanged(nameof(CanPrintOrder));
        OnPropertyChanged(nameof(CanViewOrderLog));
        OnPropertyChanged(nameof(ShowOrderBranchSelector));
    }

    /// <summary>
    /// A branch picked in the form reloads its categories, tables and products. The open methods
    /// set suppressOrderBranchContextReload while they assign the branch, because they run that
    /// reload themselves.
    /// </summary>
    partial void OnOrderFormBranchIdChanged(int? value)
    {
        UpdateOrderCartSummary();
        if (!suppressOrderBranchContextReload)
            _ = ReloadOrderBranchContextAsync();
    }

    /// <summary>
    /// A table picked in the form sets its id. Clearing the table (the open methods do, and so does
    /// the list when its tables are replaced) keeps the id, so LoadOrderTablesAsync can still pick
    /// the previous choice.
    /// </summary>
    partial void OnOrderFormTableChanged(Table? value)
    {
        if (value != null)
            OrderFormTableId = value.table_id;
    }

    partial void OnOrderFormTableIdChanged(int? value) => UpdateOrderCartSummary();

    partial void OnOrderFormDiscountPercentChanged(int value) => UpdateOrderCartSummary();

    // === Orders list ===

    /// <summary>
    /// A branch picked in the orders list reloads its table filter, which then reloads the orders.
    /// </summary>
    partial void OnSelectedBranchChanged(Branch? value) => _ = LoadOrderFilterTablesAsync();

    /// <summary>
    /// A table picked in the filter reloads the orders; while LoadOrderFilterTablesAsync replaces
    /// the choices it reloads them itself once it is done.
    /// </summary>
    partial void OnSelectedTableChanged(Table? value)
    {
        if (!isLoadingOrderFilterTables)
            LoadOrdersCommand.Execute(null);
    }

    // === Modules, overview and reports ===

    /// <summary>
    /// Sign-in loads the other modules; these three load when they are shown.
    /// </summary>
    partial void OnSelectedModuleChanged(string value)
    {
        if (value == "overview")
            LoadOverviewCommand.Execute(null);
        else if (value == "tables")
            LoadTablesCommand.Execute(null);
        else if (value == "reports")
            LoadReportsCommand.Execute(null);
    }

    partial void OnSelectedOverviewBranchChanged(Branch? value) => LoadOverviewCommand.Execute(null);

    partial void OnSelectedReportKeyChanged(string value) => LoadReportsCommand.Execute(null);

    partial void OnOverviewRangeChanged(string value)
    {
        OnPropertyChanged(nameof(OverviewRangeLabel));
        OnPropertyChanged(nameof(OverviewRangeDateText));
    }

    // === Edit forms ===

    partial void OnEditingBranchChanged(Branch? value) => SetBranchForm(value);

    partial void OnEditingTableChanged(Table? value) => SetTableForm(value);

    partial void OnEditingCategoryChanged(Category? value) => SetCategoryForm(value);

    partial void OnEditingProductChanged(Product? value) => SetProductForm(value);

    /// <summary>
    /// A chosen account fills the user form; the password stays blank, which keeps it on update.
    /// A null user leaves the form to ResetUserForm, which is what clears it.
    /// </summary>
    partial void OnSelectedUserChanged(PermissionUser? value)
    {
        if (value == null)
            return;

        EditingUserId = value.user_id;
        UserUsername = value.username ?? string.Empty;
        UserPassword = string.Empty;
        UserFullName = value.full_name ?? string.Empty;
        UserPhone = value.phone ?? string.Empty;
        UserEmail = value.email ?? string.Empty;
        UserRoleLevel = value.role_level ?? "staff";
        SetSelections(BranchChoices, value.branch_ids);
        SetSelections(ScopeChoices, value.scopes);
    }

    partial void OnEditingUserIdChanged(int? value)
    {
        OnPropertyChanged(nameof(IsEditingUser));
        OnPropertyChanged(nameof(UserModalTitle));
    }

    // === List filters ===

    partial void OnTableFilterBranchIdChanged(int value) => ApplyTableFilters();

    partial void OnTableFilterStatusChanged(string value) => ApplyTableFilters();

    partial void OnTableFilterSearchChanged(string value) => ApplyTableFilters();

    partial void OnCategoryFilterBranchIdChanged(int value) => ApplyCategoryFilters();

    partial void OnCategoryFilterStatusChanged(string value) => ApplyCategoryFilters();

    partial void OnCategoryFilterSearchChanged(string value) => ApplyCategoryFilters();

    partial void OnPermissionFilterBranchIdChanged(int value) => ApplyPermissionUserFilters();

    partial void OnPermissionFilterSearchChanged(string value) => ApplyPermissionUserFilters();

    /// <summary>
    /// The product branch decides which categories can be picked and which products are listed.
    /// </summary>
    partial void OnProductFilterBranchIdChanged(int value)
    {
        RefreshProductCategoryChoices();
        LoadProductsCommand.Execute(null);
    }

    // === Settings ===

    partial void OnSettingsBranchIdChanged(int? value) => SyncSettingsBranchForm();

    /// <summary>
    /// A bank picked from the list fills its BIN and name; the "Chọn ngân hàng" entry has no BIN
    /// and leaves both as typed.
    /// </summary>
    partial void OnSelectedBankOptionChanged(BankOption? value)
    {
        if (value == null || string.IsNullOrWhiteSpace(value.Bin))
            return;

        BankBin = value.Bin;
        BankName = value.Name;
    }

    partial void OnBankBinChanged(string value)
    {
        SyncSelectedBankOption();
        SavePrinterConfig();
    }

    partial void OnInvoicePrinterNameChanged(string? value) => SavePrinterConfig();

    partial void OnKitchenPrinterNameChanged(string? value) => SavePrinterConfig();

    partial void OnBankNameChanged(string value) => SavePrinterConfig();

    partial void OnBankAccountNumberChanged(string value) => SavePrinterConfig();

    partial void OnBankAccountNameChanged(string value) => SavePrinterConfig();

    partial void OnBankNoteTemplateChanged(string value) => SavePrinterConfig();

    partial void OnMomoAccountNumberChanged(string value) => SavePrinterConfig();

    partial void OnMomoPhoneSuffixChanged(string value) => SavePrinterConfig();

    // === Layout ===

    partial void OnIsNavCollapsedChanged(bool value) => OnPropertyChanged(nameof(LeftMenuColumnWidth));

    partial void OnLoginHtmlChanged(string value) => OnPropertyChanged(nameof(ShowLoginHtml));
}
