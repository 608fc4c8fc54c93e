/*
 * Holds the shared state of the main window's view model: sign-in and tab visibility flags, form
 * and filter fields for branches, tables, categories, products, users and orders, and the command
 * properties the views bind to. Most state lives in [ObservableProperty] fields, whose generated
 * properties raise change notifications when their value changes. Many read-only properties, such
 * as order modal labels, payment labels, branch selector visibility and cart totals, are computed
 * on every read from EditingOrder, Branches, OrderCart and the filter ids. They raise no
 * notifications of their own, so code that changes their inputs must call OnPropertyChanged for
 * them, as the branch collection handler does.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AppWin.Helpers;
using AppWin.Models;
using AppWin.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velopack;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private const string MomoBankBin = "970454";
    private const int NoteSuggestionLimit = 30;
    private const int OrdersPageSize = 20;
    private const int QrPixelsPerModule = 20;
    private const string AppTitleText = "G-Bill: Phần mềm bán hàng tính tiền";

    /// <summary>
    /// Builds a short "major.minor.build" string from the running assembly. For example,
    /// "1.0.4-opr+abc" is cut at '+' to "1.0.4-opr", then at '-' to "1.0.4", then parsed and
    /// returned as "1.0.4".
    /// </summary>
    private static string GetAppVersionString()
    {
        // Prefers the informational version, then the assembly version, then a fixed "1.0.0", so
        // raw is never null.
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var attr = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
        var raw = attr?.InformationalVersion
            ?? asm.GetName().Version?.ToString()
            ?? "1.0.0";

        // Loại bỏ metadata sau dấu + và hậu tố cấu hình build (vd: 1.0.4-opr)
        var versionOnly = raw.Split('+')[0];
        // Drops any pre-release or build-configuration suffix so that System.Version can parse the
        // rest.
        var baseVersion = versionOnly.Split('-')[0];

        if (System.Version.TryParse(baseVersion, out var v))
            return $"{v.Major}.{v.Minor}.{v.Build}";

        // If parsing fails, the text before '+' is returned unchanged, including any '-' suffix.
        return versionOnly;
    }

    public string AppTitle => AppTitleText;

    // Hiển thị phiên bản cạnh tên ứng dụng
    public string AppVersionLabel => $" (v{GetAppVersionString()})";

    // Tiêu đề cửa sổ ghép "{tên} {version}"
    public string AppWindowTitle => $"{AppTitleText} {AppVersionLabel}";

    // === Auth state ===
    [ObservableProperty]
    private bool isAuthenticated;

    // === Collapsible nav + auth ===
    [ObservableProperty]
    private bool isChangePasswordOpen;

    // === Visibility ===
    [ObservableProperty]
    private bool showOverviewTab;

    [ObservableProperty]
    private bool showOrdersTab;

    [ObservableProperty]
    private bool showProductsTab;

    [ObservableProperty]
    private bool showReportsTab;

    [ObservableProperty]
    private bool showSettingsTab;

    [ObservableProperty]
    private bool showPermissionsTab;

    [ObservableProperty]
    private bool showBranchesTab;

    [ObservableProperty]
    private bool showTablesTab;

    [ObservableProperty]
    private bool showCategoriesTab;

    [ObservableProperty]
    private bool isToastVisible;

    private DispatcherTimer? toastTimer;
    private string? roleLevel;
    private bool isLoadingOrderFilterTables;
    private int orderTablesLoadVersion;
    private bool suppressOrderBranchContextReload;

    /// <summary>
    /// The left menu appears only when more than one module is visible. A user with a single module
    /// sees no menu and cannot toggle it.
    /// </summary>
    public bool ShowLeftMenu => VisibleNavItems.Count > 1;
    public bool CanToggleLeftMenu => ShowLeftMenu;

    /// <summary>
    /// The column is 92 wide when collapsed, 220 when expanded, and 0 when the menu is hidden.
    /// IsNavCollapsed only matters while the menu is shown.
    /// </summary>
    public GridLength LeftMenuColumnWidth =>
        ShowLeftMenu
            ? new GridLength(IsNavCollapsed ? 92 : 220)
            : new GridLength(0);

    /// <summary>
    /// When the menu is shown, the left margin shrinks to 12 because the menu column already sits
    /// beside the content.
    /// </summary>
    public Thickness MainContentMargin =>
        ShowLeftMenu
            ? new Thickness(12, 16, 16, 16)
            : new Thickness(16);

    /// <summary>
    /// True for a signed-in user who has no visible modules. Before sign-in it is always false.
    /// </summary>
    public bool ShowNoPermissionState => IsAuthenticated && VisibleNavItems.Count == 0;
    /// <summary>
    /// The settings branch selector appears only when there is more than one branch to choose from.
    /// </summary>
    public bool ShowSettingsBranchSelector => Branches.Count > 1;
    public bool ShowLoginHtml => !string.IsNullOrWhiteSpace(LoginHtml);

    // === Dữ liệu ===
    [ObservableProperty]
    private int productFilterBranchId;
    [ObservableProperty]
    private int productFilterCategoryId;

    /// <summary>
    /// Reacts to changes in Branches by rebuilding the filter choice lists and then notifying the
    /// six selector flags. Those flags are computed from Branches.Count and would otherwise stay
    /// stale in the view.
    /// </summary>
    private void OnBranchesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RefreshBranchFilterChoices();
        OnPropertyChanged(nameof(ShowOrderBranchSelector));
        OnPropertyChanged(nameof(ShowTableBranchFilter));
        OnPropertyChanged(nameof(ShowCategoryBranchFilter));
        OnPropertyChanged(nameof(ShowProductBranchFilter));
        OnPropertyChanged(nameof(ShowPermissionBranchFilter));
        OnPropertyChanged(nameof(ShowSettingsBranchSelector));
    }

    /// <summary>
    /// Rebuilds every branch filter list from Branches. Each label falls back from name to code to
    /// the id number. The table, category and permission lists begin with an id 0 choice labelled
    /// "Tất cả", which stands for all branches.
    /// </summary>
    private void RefreshBranchFilterChoices()
    {
        TableFilterBranchChoices = new ObservableCollection<SelectionItem<int>>(
            new[] { new SelectionItem<int>(0, "Tất cả", false) }
            .Concat(Branches.Select(b => new SelectionItem<int>(b.branch_id, b.name ?? b.code ?? b.branch_id.ToString(), false))));
        // When the current filter points at a branch that is no longer listed, it falls back to 0,
        // the all-branches choice. For example, a filter of 5 becomes 0 once branch 5 is gone.
        if (!TableFilterBranchChoices.Any(b => b.Id == TableFilterBranchId))
        {
            TableFilterBranchId = 0;
        }
        // Raised even when the id did not change, so that bindings re-read the selection against
        // the newly assigned choice list.
        OnPropertyChanged(nameof(TableFilterBranchId));

        CategoryFilterBranchChoices = new ObservableCollection<SelectionItem<int>>(
            new[] { new SelectionItem<int>(0, "Tất cả", false) }
            .Concat(Branches.Select(b => new SelectionItem<int>(b.branch_id, b.name ?? b.code ?? b.branch_id.ToString(), false))));
        if (!CategoryFilterBranchChoices.Any(b => b.Id == CategoryFilterBranchId))
        {
            CategoryFilterBranchId = 0;
        }
        OnPropertyChanged(nameof(CategoryFilterBranchId));

        // The product list has no all-branches entry, so the product filter always names a
        // concrete branch whenever any branch exists.
        ProductBranchChoices = new ObservableCollection<SelectionItem<int>>(
            Branches.Select(b => new SelectionItem<int>(b.branch_id, b.name ?? b.code ?? b.branch_id.ToString(), false)));
        // With no branches at all, the filter is set to 0, which matches no choice.
        if (ProductBranchChoices.Count == 0)
        {
            ProductFilterBranchId = 0;
        }
        else if (!ProductBranchChoices.Any(b => b.Id == ProductFilterBranchId))
        {
            // An invalid filter moves to SelectedBranch when that branch is listed, otherwise to
            // the first choice. For example, with branches [3, 7] and a filter of 9, it becomes 7
            // if SelectedBranch is 7, and 3 if SelectedBranch is null.
            ProductFilterBranchId = SelectedBranch != null && SelectedBranch.branch_id > 0 && ProductBranchChoices.Any(b => b.Id == SelectedBranch.branch_id)
                ? SelectedBranch.branch_id
                : ProductBranchChoices[0].Id;
        }

        PermissionFilterBranchChoices = new ObservableCollection<SelectionItem<int>>(
            new[] { new SelectionItem<int>(0, "Tất cả", false) }
            .Concat(Branches.Select(b => new SelectionItem<int>(b.branch_id, b.name ?? b.code ?? b.branch_id.ToString(), false))));
        if (!PermissionFilterBranchChoices.Any(b => b.Id == PermissionFilterBranchId))
        {
            PermissionFilterBranchId = 0;
        }
        OnPropertyChanged(nameof(PermissionFilterBranchId));
    }

    /// <summary>
    /// An order object with order_id 0 or less counts as a new order, not an edit.
    /// </summary>
    public bool IsEditingOrder => EditingOrder != null && EditingOrder.order_id > 0;

    public string OrderModalTitle => IsEditingOrder ? $"Sửa đơn #{EditingOrder?.order_id}" : "Thêm đơn hàng";

    public string OrderSaveLabel => IsEditingOrder ? "Cập nhật" : "Lưu đơn";

    /// <summary>
    /// Only the exact lowercase statuses "canceled" and "paid" mark an order as finalized.
    /// </summary>
    public bool IsOrderFinalized =>
        EditingOrder != null && (EditingOrder.status == "canceled" || EditingOrder.status == "paid");

    /// <summary>
    /// The payment method is shown only for paid orders whose snapshot records a non-blank method.
    /// </summary>
    public bool ShowOrderPaymentMethod =>
        EditingOrder?.status == "paid" && !string.IsNullOrWhiteSpace(EditingOrder?.snapshot?.payment_method);

    /// <summary>
    /// Transfer proof can be managed only on paid orders whose snapshot method is exactly
    /// "bank_transfer".
    /// </summary>
    public bool CanManageOrderTransferProof =>
        EditingOrder?.status == "paid" && EditingOrder?.snapshot?.payment_method == "bank_transfer";

    /// <summary>
    /// A proof counts as present only when its file_name is non-blank. A proof object with an empty
    /// name does not count.
    /// </summary>
    public bool HasOrderTransferProof =>
        EditingOrder?.snapshot?.transfer_proof != null && !string.IsNullOrWhiteSpace(EditingOrder?.snapshot?.transfer_proof?.file_name);

    /// <summary>
    /// The button text follows HasOrderTransferProof: it offers replacement when a proof exists and
    /// addition otherwise.
    /// </summary>
    public string OrderTransferProofActionLabel => HasOrderTransferProof ? "Thay ảnh" : "Bổ sung ảnh";

    /// <summary>
    /// Maps stored method codes to display text. A null method or an unknown code shows "-".
    /// </summary>
    public string OrderPaymentMethodLabel => (EditingOrder?.snapshot?.payment_method ?? string.Empty) switch
    {
        "cash" => "Tiền mặt",
        "bank_transfer" => "Chuyển khoản",
        "card" => "Thẻ",
        "other" => "Khác",
        _ => "-"
    };

    /// <summary>
    /// Status changes are allowed only on saved orders that are neither paid nor canceled.
    /// </summary>
    public bool CanChangeOrderStatus => IsEditingOrder && !IsOrderFinalized;

    /// <summary>
    /// Any saved order that is not canceled can be printed, including paid ones. Status case is
    /// ignored here.
    /// </summary>
    public bool CanPrintOrder =>
        IsEditingOrder && !string.Equals(EditingOrder?.status, "canceled", StringComparison.OrdinalIgnoreCase);

    public bool CanViewOrderLog => IsEditingOrder;

    /// <summary>
    /// The branch of an existing order cannot be changed, so the selector is hidden while editing,
    /// even when there are several branches.
    /// </summary>
    public bool ShowOrderBranchSelector => Branches.Count > 1 && !IsEditingOrder;
    public bool ShowTableBranchFilter => Branches.Count > 1;
    public bool ShowCategoryBranchFilter => Branches.Count > 1;
    public bool ShowProductBranchFilter => Branches.Count > 1;
    public bool ShowPermissionBranchFilter => Branches.Count > 1;

    public string UserModalTitle => IsEditingUser ? "Sửa tài khoản" : "Thêm tài khoản";

    [ObservableProperty]
    private int orderFilterCategoryId;

    [ObservableProperty]
    private Table? orderFormTable;

    [ObservableProperty]
    private int? orderFormBranchId;

    [ObservableProperty]
    private int? orderFormTableId;

    [ObservableProperty]
    private int orderFormDiscountPercent;

    [ObservableProperty]
    private bool isOrderCreateOpen;

    [ObservableProperty]
    private Branch? selectedOverviewBranch;

    [ObservableProperty]
    private bool showOverviewBranchFilter;

    [ObservableProperty]
    private bool isOverviewLoading;

    [ObservableProperty]
    private decimal overviewRevenue;

    [ObservableProperty]
    private int overviewOrderCount;

    [ObservableProperty]
    private decimal overviewAverageOrder;

    /// <summary>
    /// Any OverviewRange other than "week" or "month" is treated as today.
    /// </summary>
    public string OverviewRangeLabel => OverviewRange switch
    {
        "week" => "Tuần này",
        "month" => "Tháng này",
        _ => "Hôm nay"
    };

    /// <summary>
    /// Recomputed from the current clock on every read. "week" spans from StartOfWeek(now) to
    /// today, and "month" shows only the month and year.
    /// </summary>
    public string OverviewRangeDateText
    {
        get
        {
            var now = DateTime.Now;
            return OverviewRange switch
            {
                "week" => $"{StartOfWeek(now):dd/MM/yyyy} - {now:dd/MM/yyyy}",
                "month" => $"Tháng {now:MM/yyyy}",
                _ => $"{now:dd/MM/yyyy}"
            };
        }
    }

    [ObservableProperty]
    private bool isReportLoading;

    [ObservableProperty]
    private Branch? selectedReportBranch;

    [ObservableProperty]
    private decimal reportTotalRevenue;

    [ObservableProperty]
    private int reportTotalOrders;

    [ObservableProperty]
    private int reportTotalItems;

    [ObservableProperty]
    private decimal reportAverageOrder;

    [ObservableProperty]
    private string? invoicePrinterName;

    [ObservableProperty]
    private string? kitchenPrinterName;

    [ObservableProperty]
    private bool isPrinterSettingsOpen;

    [ObservableProperty]
    private bool isStoreBranchSettingsOpen;

    [ObservableProperty]
    private int? settingsBranchId;

    [ObservableProperty]
    private bool isBankSettingsOpen;

    [ObservableProperty]
    private BankOption? selectedBankOption;

    /// <summary>
    /// The order-related computed properties above all read this value.
    /// </summary>
    [ObservableProperty]
    private Order? editingOrder;

    [ObservableProperty]
    private bool isOrderLogOpen;

    [ObservableProperty]
    private PermissionUser? selectedUser;

    [ObservableProperty]
    private Branch? selectedBranch;

    [ObservableProperty]
    private Table? selectedTable;

    [ObservableProperty]
    private Order? selectedOrder;

    [ObservableProperty]
    private bool showOrderBranchFilter;

    [ObservableProperty]
    private bool hasMoreOrders;

    [ObservableProperty]
    private bool isLoadingMoreOrders;

    [ObservableProperty]
    private int ordersTotal;

    [ObservableProperty]
    private int ordersActiveCount;

    [ObservableProperty]
    private int ordersPaidCount;

    [ObservableProperty]
    private int ordersCanceledCount;

    [ObservableProperty]
    private bool showOrderSummary;

    [ObservableProperty]
    private int? editingUserId;

    [ObservableProperty]
    private bool isUserModalOpen;

    [ObservableProperty]
    private int permissionFilterBranchId;

    // === CRUD CHI NHÁNH ===
    [ObservableProperty]
    private Branch? editingBranch;

    [ObservableProperty]
    private int? branchFormId;

    [ObservableProperty]
    private Table? editingTable;

    [ObservableProperty]
    private int? tableFormId;

    [ObservableProperty]
    private int? tableFormBranchId;

    [ObservableProperty]
    private bool isTableModalOpen;

    [ObservableProperty]
    private int tableFilterBranchId;

    [ObservableProperty]
    private Category? editingCategory;

    [ObservableProperty]
    private int? categoryFormId;

    [ObservableProperty]
    private int? categoryFormBranchId;

    [ObservableProperty]
    private bool isCategoryModalOpen;

    [ObservableProperty]
    private int categoryFilterBranchId;

    [ObservableProperty]
    private Product? editingProduct;

    [ObservableProperty]
    private int? productFormId;

    [ObservableProperty]
    private int? productFormCategoryId;

    [ObservableProperty]
    private int productFormStockQuantity;

    [ObservableProperty]
    private bool isProductModalOpen;

    public event Action? UserFormResetRequested;

    // Filtered by effective product branch
    public ObservableCollection<Category> ProductCategoryOptions =>
        new(allCategories
            .Where(c => { var bid = GetEffectiveProductBranchId(); return !bid.HasValue || bid.Value <= 0 || c.branch_id == bid.Value; })
            .Where(c => string.Equals(c.status ?? "active", "active", StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase));

    /// <summary>
    /// Sums each cart line's LineTotal. An empty cart gives 0.
    /// </summary>
    public decimal OrderCartTotal => OrderCart.Sum(item => item.LineTotal);

    /// <summary>
    /// Applies the normalized percent discount to the cart total. For example, a total of 200000
    /// with 10 gives 200000 - 20000 = 180000. Decimal arithmetic is used with no rounding step.
    /// </summary>
    public decimal OrderCartTotalAfterDiscount
    {
        get
        {
            var discount = NormalizeDiscountPercent();
            var total = OrderCartTotal;
            return total - total * discount / 100m;
        }
    }

    /// <summary>
    /// The save check below depends on this.
    /// </summary>
    public bool HasOrderCartItems => OrderCart.Count > 0;

    /// <summary>
    /// Saving needs at least one cart item plus both a branch and a table. A null branch or table
    /// id blocks saving.
    /// </summary>
    public bool CanSaveOrder => HasOrderCartItems && OrderFormBranchId.HasValue && OrderFormTableId.HasValue;


    // === COMMANDS ===
    public IRelayCommand LoginCommand { get; }
    /// <summary>
    /// Command properties are get-only, so the language allows them to be assigned only during
    /// construction. Views can bind to them once and they are never replaced.
    /// </summary>
    public IRelayCommand LoadBranchesCommand { get; }
    public IRelayCommand LoadTablesCommand { get; }
    public IRelayCommand LoadCategoriesCommand { get; }
    public IRelayCommand LoadProductsCommand { get; }
    public IRelayCommand LoadOrdersCommand { get; }
    public IRelayCommand LoadOverviewCommand { get; }
    public IRelayCommand LoadMoreOrdersCommand { get; }
    public IRelayCommand LoadOrderProductsCommand { get; }
    public IRelayCommand LoadOrderTablesCommand { get; }
    public IRelayCommand LoadReportsCommand { get; }
    public IRelayCommand LoadPermissionsCommand { get; }
    public IRelayCommand LogoutCommand { get; }
    public IRelayCommand OpenChangePasswordCommand { get; }
    public IRelayCommand CloseChangePasswordCommand { get; }
    public IRelayCommand ChangePasswordCommand { get; }
    public IRelayCommand OpenOrderLogCommand { get; }
    public IRelayCommand CloseOrderLogCommand { get; }
    public IRelayCommand SaveUserCommand { get; }
    public IRelayCommand ResetUserFormCommand { get; }
    public IRelayCommand NewUserCommand { get; }
    /// <summary>
    /// Generic commands receive the row item from the view as their parameter.
    /// </summary>
    public IRelayCommand<PermissionUser> OpenUserEditCommand { get; }
    public IRelayCommand CloseUserModalCommand { get; }

    public IRelayCommand SaveBranchCommand { get; }
    public IRelayCommand NewBranchCommand { get; }
    public IRelayCommand SaveTableCommand { get; }
    public IRelayCommand NewTableCommand { get; }
    public IRelayCommand OpenTableCreateCommand { get; }
    public IRelayCommand<Table> OpenTableEditCommand { get; }
    public IRelayCommand CloseTableModalCommand { get; }
    public IRelayCommand SaveCategoryCommand { get; }
    public IRelayCommand NewCategoryCommand { get; }
    public IRelayCommand OpenCategoryCreateCommand { get; }
    public IRelayCommand<Category> OpenCategoryEditCommand { get; }
    public IRelayCommand CloseCategoryModalCommand { get; }
        public IRelayCommand DeleteBranchCommand { get; }
        public IRelayCommand DeleteTableCommand { get; }
        public IRelayCommand DeleteCategoryCommand { get; }

    public IRelayCommand SaveProductCommand { get; }
    public IRelayCommand NewProductCommand { get; }
        public IRelayCommand DeleteProductCommand { get; }
    public IRelayCommand OpenProductCreateCommand { get; }
    public IRelayCommand<Product> OpenProductEditCommand { get; }
    public IRelayCommand CloseProductModalCommand { get; }

        public IRelayCommand OpenOrderCreateCommand { get; }
        public IRelayCommand CloseOrderCreateCommand { get; }
        /// <summary>
        /// Cart commands take the product to add or the cart line to remove as their parameter.
        /// </summary>
        public IRelayCommand<Product> AddToOrderCartCommand { get; }
        public IRelayCommand<OrderCartItem> RemoveFromOrderCartCommand { get; }
        public IRelayCommand SaveOrderCommand { get; }
        public IRelayCommand<Order> OpenOrderEditCommand { get; }
        public IRelayCommand CancelOrderCommand { get; }
        public IRelayCommand PayOrderCommand { get; }
        public IRelayCommand PrintOrderCommand { get; }
        public IRelayCommand PrintKitchenCommand { get; }
        public IRelayCommand ManageOrderTransferProofCommand { get; }
        public IRelayCommand ViewOrderTransferProofCommand { get; }
        public IRelayCommand DeleteOrderTransferProofCommand { get; }

    /// <summary>
    /// These commands take a string or a report card from the view. SelectOverviewRangeCommand's
    /// string is expected to be one of the range codes that OverviewRangeLabel recognizes.
    /// </summary>
    public IRelayCommand<string> SelectModuleCommand { get; }
    public IRelayCommand<string> SelectOverviewRangeCommand { get; }
    public IRelayCommand<ReportCard> SelectReportCommand { get; }
    public IRelayCommand OpenPrinterConfigCommand { get; }
    public IRelayCommand OpenStoreBranchConfigCommand { get; }
    public IRelayCommand OpenBankConfigCommand { get; }
}
