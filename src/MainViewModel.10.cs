/*
 * Holds the main window's state as private fields marked [ObservableProperty]. For each one, the
 * CommunityToolkit.Mvvm source generator emits a public PascalCase property that raises
 * PropertyChanged when given a different value, so WPF bindings refresh. The state covers sign-in
 * and password-change inputs, per-tab visibility flags, a toast notice, the branch, table,
 * category and product lists, the product and order filters, and the order cart.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using AppWin.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;

namespace AppWin.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Other code should set StatusMessage, the generated property; writing the field directly
        /// skips the change notification.
        /// </summary>
        [ObservableProperty]
        private string statusMessage = string.Empty;

        [ObservableProperty]
        private string loginHtml = string.Empty;

        [ObservableProperty]
        private bool isChangePasswordOpen;

        [ObservableProperty]
        private string currentPasswordInput = string.Empty;
        [ObservableProperty]
        private string newPasswordInput = string.Empty;

        [ObservableProperty]
        private string confirmPasswordInput = string.Empty;

        /// <summary>
        /// Every tab flag starts false, so each tab stays hidden until its flag is set to true.
        /// </summary>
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

        [ObservableProperty]
        private string toastMessage = string.Empty;

        /// <summary>
        /// Held as a hex colour string; WPF converts it when it is bound to a brush property such
        /// as Background.
        /// </summary>
        [ObservableProperty]
        private string toastBackground = "#2E7D32";

        /// <summary>
        /// Replacing a whole collection raises PropertyChanged for its property, while adding or
        /// removing items raises CollectionChanged from the ObservableCollection itself; either way
        /// bound lists stay current.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Branch> branches = new();

        [ObservableProperty]
        private ObservableCollection<Table> tables = new();

        [ObservableProperty]
        private ObservableCollection<Category> categories = new();

        [ObservableProperty]
        private ObservableCollection<Product> products = new();

        [ObservableProperty]
        private ObservableCollection<SelectionItem<int>> productBranchChoices = new();

        [ObservableProperty]
        private ObservableCollection<SelectionItem<int>> productCategoryChoices = new();

        /// <summary>
        /// Both filter ids start at 0 and, with ProductFilterSearch, make up the product tab's
        /// filter state.
        /// </summary>
        [ObservableProperty]
        private int productFilterBranchId;

        [ObservableProperty]
        private int productFilterCategoryId;

        [ObservableProperty]
        private string productFilterSearch = string.Empty;

        /// <summary>
        /// The order screen keeps its own product list, category choices and filters, so changing
        /// an order filter leaves the product tab's state untouched.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Product> orderProducts = new();

        [ObservableProperty]
        private ObservableCollection<SelectionItem<int>> orderCategoryChoices = new();

        [ObservableProperty]
        private int orderFilterCategoryId;

        [ObservableProperty]
        private string orderFilterSearch = string.Empty;

        /// <summary>
        /// Cart lines and note suggestions start empty on every new instance.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<OrderCartItem> orderCart = new();

        [ObservableProperty]
        private ObservableCollection<string> noteSuggestions = new();

        /// <summary>
        /// OrderTables is a separate collection from Tables, so the two can hold different rows.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Table> orderTables = new();
    }
}
