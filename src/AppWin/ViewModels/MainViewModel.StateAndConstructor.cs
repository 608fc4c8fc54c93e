/*
 * Holds the state of the client's main window as observable properties and commands that the WPF
 * views bind to. Each [ObservableProperty] field is turned by the CommunityToolkit source
 * generator into a public property with a capitalised name that raises PropertyChanged, so
 * bindings use the generated names, not the fields. The constructor attaches collection-change
 * handlers first, then binds every command to its handler method. After that it fills report
 * cards, bank options, printer configuration and note suggestions. It ends by starting the login
 * HTML load without waiting for it, so construction never blocks on that task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AppWin.Models;
using AppWin.Services;
using QRCoder;
using Velopack;

namespace AppWin.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// One ApiClient is created with each view model. The field is readonly, so it is never
        /// reassigned while the view model lives.
        /// </summary>
        private readonly ApiClient _api = new ApiClient();
        /// <summary>
        /// The full menu of nine modules, each built from a string key and a display label. This
        /// collection is fixed in a getter-only property, while the list actually shown lives in
        /// VisibleNavItems.
        /// </summary>
        public ObservableCollection<NavItem> NavItems { get; } = new()
        {
            new NavItem("overview", "Tổng quan"),
            new NavItem("branches", "Chi nhánh"),
            new NavItem("tables", "Bàn ăn"),
            new NavItem("categories", "Danh mục"),
            new NavItem("products", "Hàng hóa"),
            new NavItem("orders", "Đơn hàng"),
            new NavItem("reports", "Báo cáo"),
            new NavItem("settings", "Cấu hình"),
            new NavItem("permissions", "Phân quyền")
        };

        /// <summary>
        /// Starts empty and is a separate collection from NavItems, so a subset can be shown while
        /// NavItems keeps every entry.
        /// </summary>
        public ObservableCollection<NavItem> VisibleNavItems { get; } = new();
        /// <summary>
        /// The menu starts collapsed; ToggleNavMenuCommand is bound to ToggleNavMenu.
        /// </summary>
        [ObservableProperty] private bool isNavCollapsed = true;
        [ObservableProperty] private string username = string.Empty;
        [ObservableProperty] private string password = string.Empty;
        [ObservableProperty] private string currentUser = string.Empty;
        [ObservableProperty] private string currentUserName = string.Empty;
        [ObservableProperty] private string statusMessage = string.Empty;
        [ObservableProperty] private string loginHtml = string.Empty;
        [ObservableProperty] private string currentPasswordInput = string.Empty;
        [ObservableProperty] private string newPasswordInput = string.Empty;
        [ObservableProperty] private string confirmPasswordInput = string.Empty;
        [ObservableProperty] private string toastMessage = string.Empty;
        /// <summary>
        /// A hex colour string that the view binds to for the toast; it starts at the value given
        /// here.
        /// </summary>
        [ObservableProperty] private string toastBackground = "#16a34a";
        /// <summary>
        /// These two arrays are plain fields rather than observable properties, so reassigning them
        /// raises no change notification to bindings. Both start empty, not null.
        /// </summary>
        private string[] allowedScopes = Array.Empty<string>();
        private int[] allowedBranchIds = Array.Empty<int>();
        /// <summary>
        /// A HashSet keeps each order id at most once; Add returns false for an id already present.
        /// </summary>
        private readonly HashSet<int> printedKitchenOrderIds = new();
        /// <summary>
        /// Plain lists with no change notification, kept beside the observable Users, Tables and
        /// Categories collections declared further down.
        /// </summary>
        private List<PermissionUser> allPermissionUsers = new();
        private List<Table> allTables = new();
        private List<Category> allCategories = new();
        /// <summary>
        /// The constructor subscribes to CollectionChanged on the instance created by this
        /// initializer.
        /// </summary>
        [ObservableProperty] private ObservableCollection<Branch> branches = new();
        [ObservableProperty] private ObservableCollection<Table> tables = new();
        [ObservableProperty] private ObservableCollection<Category> categories = new();
        [ObservableProperty] private ObservableCollection<Product> products = new();
        [ObservableProperty] private ObservableCollection<SelectionItem<int>> productBranchChoices = new();
        [ObservableProperty] private ObservableCollection<SelectionItem<int>> productCategoryChoices = new();
        [ObservableProperty] private string productFilterSearch = string.Empty;
        [ObservableProperty] private ObservableCollection<Product> orderProducts = new();
        [ObservableProperty] private ObservableCollection<SelectionItem<int>> orderCategoryChoices = new();
        [ObservableProperty] private string orderFilterSearch = string.Empty;
        [ObservableProperty] private ObservableCollection<OrderCartItem> orderCart = new();
        [ObservableProperty] private ObservableCollection<string> noteSuggestions = new();
        [ObservableProperty] private ObservableCollection<Table> orderTables = new();
        /// <summary>
        /// Each choice pairs a stored value with a label. The first entry's value is the empty
        /// string, and the filter property below also starts empty, so the first entry is selected
        /// at start. Status values here ("active", "paid", "canceled") match the strings passed by
        /// PayOrderCommand and CancelOrderCommand.
        /// </summary>
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> orderStatusChoices = new()
        {
            new SelectionItem<string>(string.Empty, "Tất cả"),
            new SelectionItem<string>("active", "Hoạt động"),
            new SelectionItem<string>("paid", "Thanh toán"),
            new SelectionItem<string>("canceled", "Đã hủy")
        };
        [ObservableProperty] private string orderStatusFilter = string.Empty;
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> orderPaymentMethodChoices = new()
        {
            new SelectionItem<string>(string.Empty, "Tất cả"),
            new SelectionItem<string>("cash", "Tiền mặt"),
            new SelectionItem<string>("bank_transfer", "Chuyển khoản"),
            new SelectionItem<string>("card", "Thẻ"),
            new SelectionItem<string>("other", "Khác")
        };
        /// <summary>
        /// Starts empty, matching the empty-valued first entry of the payment method choices.
        /// </summary>
        [ObservableProperty] private string orderPaymentMethodFilter = string.Empty;
        /// <summary>
        /// Enumerable.Range(start, count) gives 0 through 100 here, 101 values in all.
        /// QuantityOptions below gives 1 through 100, so a quantity of zero is not offered.
        /// </summary>
        public ObservableCollection<int> DiscountPercentOptions { get; } = new(Enumerable.Range(0, 101));
        public ObservableCollection<int> QuantityOptions { get; } = new(Enumerable.Range(1, 100));
        [ObservableProperty] private ObservableCollection<Branch> orderBranchChoices = new();
        [ObservableProperty] private ObservableCollection<Table> orderTableChoices = new();
        [ObservableProperty] private ObservableCollection<Branch> overviewBranchChoices = new();
        /// <summary>
        /// Starts as "today"; SelectOverviewRangeCommand receives a string parameter and is bound
        /// to SelectOverviewRange.
        /// </summary>
        [ObservableProperty] private string overviewRange = "today";
        [ObservableProperty] private ObservableCollection<OverviewChartPoint> overviewChartPoints = new();
        [ObservableProperty] private ObservableCollection<OverviewYAxisTick> overviewYAxisTicks = new();
        [ObservableProperty] private ObservableCollection<ReportCard> reportCards = new();
        /// <summary>
        /// The initial report key is "report-items"; SelectReportCommand is bound to SelectReport.
        /// </summary>
        [ObservableProperty] private string selectedReportKey = "report-items";
        /// <summary>
        /// The dates are nullable so a date picker can be cleared. Both start at DateTime.Today,
        /// which is local midnight, so the first range is a single day.
        /// </summary>
        [ObservableProperty] private DateTime? reportStartDate = DateTime.Today;
        [ObservableProperty] private DateTime? reportEndDate = DateTime.Today;
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> reportStatusChoices = new()
        {
            new SelectionItem<string>(string.Empty, "Tất cả"),
            new SelectionItem<string>("active", "Hoạt động"),
            new SelectionItem<string>("paid", "Thanh toán"),
            new SelectionItem<string>("canceled", "Đã hủy")
        };
        [ObservableProperty] private string reportStatusFilter = string.Empty;
        [ObservableProperty] private ObservableCollection<ProductSalesRow> reportProductRows = new();
        [ObservableProperty] private ObservableCollection<DailySalesRow> reportDailyRows = new();
        [ObservableProperty] private ObservableCollection<MonthlySalesRow> reportMonthlyRows = new();
        [ObservableProperty] private ObservableCollection<string> installedPrinters = new();
        [ObservableProperty] private string settingsBranchName = string.Empty;
        [ObservableProperty] private string settingsBranchAddress = string.Empty;
        [ObservableProperty] private string settingsBranchDescription = string.Empty;
        [ObservableProperty] private string bankName = string.Empty;
        [ObservableProperty] private string bankBin = string.Empty;
        [ObservableProperty] private string bankAccountNumber = string.Empty;
        [ObservableProperty] private string bankAccountName = string.Empty;
        /// <summary>
        /// A literal template with a braced placeholder token. It has no $ prefix, so C# does not
        /// interpolate it, and the braces stay in the stored text.
        /// </summary>
        [ObservableProperty] private string bankNoteTemplate = "HD {order_id}";
        [ObservableProperty] private string momoAccountNumber = string.Empty;
        [ObservableProperty] private string momoPhoneSuffix = string.Empty;
        [ObservableProperty] private ObservableCollection<BankOption> bankOptions = new();
        [ObservableProperty] private ObservableCollection<Order> orders = new();
        [ObservableProperty] private ObservableCollection<OrderLogAction> orderLogItems = new();
        [ObservableProperty] private ObservableCollection<PermissionRole> roles = new();
        [ObservableProperty] private ObservableCollection<PermissionUser> users = new();
        /// <summary>
        /// The order list's date range also starts and ends on today's date at midnight.
        /// </summary>
        [ObservableProperty] private DateTime? startDate = DateTime.Today;
        [ObservableProperty] private DateTime? endDate = DateTime.Today;
        [ObservableProperty] private string orderIdFilter = string.Empty;
        /// <summary>
        /// A plain int, starting at page 1. LoadOrdersCommand runs LoadOrdersFirstPageAsync and
        /// LoadMoreOrdersCommand runs LoadMoreOrdersAsync.
        /// </summary>
        private int ordersCurrentPage = 1;

        [ObservableProperty] private string userUsername = string.Empty;
        [ObservableProperty] private string userPassword = string.Empty;
        [ObservableProperty] private string userFullName = string.Empty;
        [ObservableProperty] private string userPhone = string.Empty;
        [ObservableProperty] private string userEmail = string.Empty;
        /// <summary>
        /// New users start with the role level "staff".
        /// </summary>
        [ObservableProperty] private string userRoleLevel = "staff";
        /// <summary>
        /// Seeded with one entry of id 0 before any branch is loaded. The constructor then calls
        /// RefreshBranchFilterChoices right after subscribing to Branches.
        /// </summary>
        [ObservableProperty] private ObservableCollection<SelectionItem<int>> permissionFilterBranchChoices = new()
        {
            new SelectionItem<int>(0, "Tất cả")
        };
        [ObservableProperty] private string permissionFilterSearch = string.Empty;
        [ObservableProperty] private ObservableCollection<SelectionItem<int>> branchChoices = new();
        [ObservableProperty] private ObservableCollection<SelectionItem<int>> roleChoices = new();
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> scopeChoices = new();

        /// <summary>
        /// Eight scope keys in a readonly array. The array reference cannot be reassigned, but its
        /// elements can still be written.
        /// </summary>
        private readonly string[] availableScopes = { "overview", "tables", "categories", "products", "orders", "reports", "permissions", "settings" };

        /// <summary>
        /// Starts on "orders", and SelectModuleCommand falls back to the same value when its
        /// parameter is null.
        /// </summary>
        [ObservableProperty] private string selectedModule = "orders";

        [ObservableProperty] private string branchFormName = string.Empty;
        [ObservableProperty] private string branchFormAddress = string.Empty;
        [ObservableProperty] private string branchFormDescription = string.Empty;

        [ObservableProperty] private string tableFormName = string.Empty;
        [ObservableProperty] private string tableFormCode = string.Empty;
        /// <summary>
        /// The seat count is an int, unlike the string-typed price fields further down, and
        /// defaults to 4.
        /// </summary>
        [ObservableProperty] private int tableFormSeats = 4;
        [ObservableProperty] private string tableFormDescription = string.Empty;
        /// <summary>
        /// Status values for tables, categories and products use the spellings "active" and
        /// "deactive". Their choice lists must use the same strings for the selection to match.
        /// </summary>
        [ObservableProperty] private string tableFormStatus = "active";
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> tableStatusChoices = new()
        {
            new SelectionItem<string>("active", "Hoạt động"),
            new SelectionItem<string>("deactive", "Hủy")
        };
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> tableFilterStatusChoices = new()
        {
            new SelectionItem<string>(string.Empty, "Tất cả"),
            new SelectionItem<string>("active", "Hoạt động"),
            new SelectionItem<string>("deactive", "Hủy")
        };
        [ObservableProperty] private ObservableCollection<SelectionItem<int>> tableFilterBranchChoices = new()
        {
            new SelectionItem<int>(0, "Tất cả")
        };
        [ObservableProperty] private string tableFilterStatus = string.Empty;
        [ObservableProperty] private string tableFilterSearch = string.Empty;

        [ObservableProperty] private string categoryFormName = string.Empty;
        [ObservableProperty] private string categoryFormDescription = string.Empty;
        [ObservableProperty] private string categoryFormStatus = "active";
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> categoryStatusChoices = new()
        {
            new SelectionItem<string>("active", "Hoạt động"),
            new SelectionItem<string>("deactive", "Hủy")
        };
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> categoryFilterStatusChoices = new()
        {
            new SelectionItem<string>(string.Empty, "Tất cả"),
            new SelectionItem<string>("active", "Hoạt động"),
            new SelectionItem<string>("deactive", "Hủy")
        };
        [ObservableProperty] private ObservableCollection<SelectionItem<int>> categoryFilterBranchChoices = new()
        {
            new SelectionItem<int>(0, "Tất cả")
        };
        [ObservableProperty] private string categoryFilterStatus = string.Empty;
        [ObservableProperty] private string categoryFilterSearch = string.Empty;

        [ObservableProperty] private string productFormName = string.Empty;
        /// <summary>
        /// Prices are held as strings that start at "0", so text boxes can bind to them directly
        /// without a converter.
        /// </summary>
        [ObservableProperty] private string productFormSalePrice = "0";
        [ObservableProperty] private string productFormCostPrice = "0";
        [ObservableProperty] private string productFormImageUrl = string.Empty;
        [ObservableProperty] private string productFormDescription = string.Empty;
        [ObservableProperty] private string productFormStatus = "active";
        [ObservableProperty] private ObservableCollection<SelectionItem<string>> productStatusChoices = new()
        {
            new SelectionItem<string>("active", "Hoạt động"),
            new SelectionItem<string>("deactive", "Ngưng hoạt động")
        };

        /// <summary>
        /// The order of steps matters: collection handlers are attached before anything can add to
        /// Branches, and commands exist before any load is started.
        /// </summary>
        public MainViewModel()
        {
            // Attached before RefreshBranchFilterChoices runs and before any branch is loaded, so
            // every later change to this collection instance reaches OnBranchesCollectionChanged.
            Branches.CollectionChanged += OnBranchesCollectionChanged;
            RefreshBranchFilterChoices();
            // An AsyncRelayCommand wraps a Task-returning method. By default it disallows
            // concurrent runs, reporting CanExecute as false while a run is in progress, so a
            // button cannot start the same load twice.
            LoginCommand = new AsyncRelayCommand(LoginAsync);
            LoadBranchesCommand = new AsyncRelayCommand(LoadBranchesAsync);
            LoadTablesCommand = new AsyncRelayCommand(LoadTablesAsync);
            LoadCategoriesCommand = new AsyncRelayCommand(LoadCategoriesAsync);
            LoadProductsCommand = new AsyncRelayCommand(LoadProductsAsync);
            LoadOverviewCommand = new AsyncRelayCommand(LoadOverviewAsync);
            LoadOrdersCommand = new AsyncRelayCommand(LoadOrdersFirstPageAsync);
            LoadMoreOrdersCommand = new AsyncRelayCommand(LoadMoreOrdersAsync);
            LoadOrderProductsCommand = new AsyncRelayCommand(LoadOrderProductsAsync);
            LoadOrderTablesCommand = new AsyncRelayCommand(LoadOrderTablesAsync);
            LoadReportsCommand = new AsyncRelayCommand(LoadReportsAsync);
            LoadPermissionsCommand = new AsyncRelayCommand(LoadPermissionsAsync);
            LogoutCommand = new AsyncRelayCommand(LogoutAsync);
            // A plain RelayCommand runs synchronously on the calling thread, which is the UI
            // thread when invoked from a binding.
            OpenChangePasswordCommand = new RelayCommand(OpenChangePassword);
            CloseChangePasswordCommand = new RelayCommand(CloseChangePassword);
            ChangePasswordCommand = new AsyncRelayCommand(ChangePasswordAsync);
            SaveUserCommand = new AsyncRelayCommand(SaveUserAsync);
            ResetUserFormCommand = new RelayCommand(ResetUserForm);
            NewUserCommand = new RelayCommand(OpenUserCreate);
            // The generic RelayCommand<T> passes the binding's CommandParameter to OpenUserEdit
            // typed as PermissionUser.
            OpenUserEditCommand = new RelayCommand<PermissionUser>(OpenUserEdit);
            CloseUserModalCommand = new RelayCommand(CloseUserModal);
            SaveBranchCommand = new AsyncRelayCommand(SaveBranchAsync);
            // Passes null to SetBranchForm. Tables, categories and products use the same
            // null-argument pattern for their New commands.
            NewBranchCommand = new RelayCommand(() => SetBranchForm(null));
            SaveTableCommand = new AsyncRelayCommand(SaveTableAsync);
            NewTableCommand = new RelayCommand(() => SetTableForm(null));
            OpenTableCreateCommand = new RelayCommand(OpenTableCreate);
            OpenTableEditCommand = new RelayCommand<Table>(OpenTableEdit);
            CloseTableModalCommand = new RelayCommand(CloseTableModal);
            SaveCategoryCommand = new AsyncRelayCommand(SaveCategoryAsync);
            NewCategoryCommand = new RelayCommand(() => SetCategoryForm(null));
            OpenCategoryCreateCommand = new RelayCommand(OpenCategoryCreate);
            OpenCategoryEditCommand = new RelayCommand<Category>(OpenCategoryEdit);
            CloseCategoryModalCommand = new RelayCommand(CloseCategoryModal);
            DeleteBranchCommand = new AsyncRelayCommand(DeleteBranchAsync);
            DeleteTableCommand = new AsyncRelayCommand(DeleteTableAsync);
            DeleteCategoryCommand = new AsyncRelayCommand(DeleteCategoryAsync);
            SaveProductCommand = new AsyncRelayCommand(SaveProductAsync);
            NewProductCommand = new RelayCommand(() => SetProductForm(null));
            DeleteProductCommand = new AsyncRelayCommand(DeleteProductAsync);
            OpenProductCreateCommand = new RelayCommand(OpenProductCreate);
            OpenProductEditCommand = new RelayCommand<Product>(OpenProductEdit);
            CloseProductModalCommand = new RelayCommand(CloseProductModal);
            // Opening the order form is asynchronous, unlike the other Open commands, which are
            // synchronous RelayCommands.
            OpenOrderCreateCommand = new AsyncRelayCommand(OpenOrderCreateAsync);
            CloseOrderCreateCommand = new RelayCommand(CloseOrderCreate);
            AddToOrderCartCommand = new RelayCommand<Product>(AddToOrderCart);
            RemoveFromOrderCartCommand = new RelayCommand<OrderCartItem>(RemoveFromOrderCart);
            SaveOrderCommand = new AsyncRelayCommand(SaveOrderAsync);
            // The async generic form receives the clicked Order as its parameter.
            OpenOrderEditCommand = new AsyncRelayCommand<Order>(OpenOrderEditAsync);
            // Cancel and pay share UpdateOrderStatusAsync and differ only in the status string
            // they pass.
            CancelOrderCommand = new AsyncRelayCommand(() => UpdateOrderStatusAsync("canceled"));
            PayOrderCommand = new AsyncRelayCommand(() => UpdateOrderStatusAsync("paid"));
            PrintOrderCommand = new RelayCommand(PrintOrder);
            PrintKitchenCommand = new RelayCommand(PrintKitchen);
            ManageOrderTransferProofCommand = new AsyncRelayCommand(ManageOrderTransferProofAsync);
            ViewOrderTransferProofCommand = new AsyncRelayCommand(ViewOrderTransferProofAsync);
            DeleteOrderTransferProofCommand = new AsyncRelayCommand(DeleteOrderTransferProofAsync);
            OpenOrderLogCommand = new RelayCommand(OpenOrderLog);
            // An inline lambda that only sets IsOrderLogOpen to false; there is no separate
            // handler method for closing the log.
            CloseOrderLogCommand = new RelayCommand(() => IsOrderLogOpen = false);
            // A null command parameter falls back to "orders", so SelectedModule is never set to
            // null by this command.
            SelectModuleCommand = new RelayCommand<string>(m => SelectedModule = m ?? "orders");
            SelectOverviewRangeCommand = new RelayCommand<string>(SelectOverviewRange);
            SelectReportCommand = new RelayCommand<ReportCard>(SelectReport);
            OpenPrinterConfigCommand = new RelayCommand(OpenPrinterConfig);
            OpenStoreBranchConfigCommand = new RelayCommand(OpenStoreBranchConfig);
            OpenBankConfigCommand = new RelayCommand(OpenBankConfig);
            SaveSettingsBranchCommand = new AsyncRelayCommand(SaveSettingsBranchAsync);
            ToggleNavMenuCommand = new RelayCommand(ToggleNavMenu);
            // Subscribed to the cart instance created by the field initializer, after all commands
            // are built.
            OrderCart.CollectionChanged += OrderCartCollectionChanged;
            // Report cards and bank options are filled once here, before any user has signed in.
            InitializeReportCards();
            InitializeBankOptions();
            LoadPrinterConfig();
            // Replaces the collection through the generated setter, which raises PropertyChanged
            // so bindings switch to the new instance.
            NoteSuggestions = new ObservableCollection<string>(NoteSuggestionService.Load());
            // A constructor cannot await, so the task is discarded and the constructor returns
            // before the login HTML has loaded.
            _ = LoadLoginHtmlAsync();
        }
    }
}
