/*
 * Holds the state behind the table, category and product modal forms and the table and category
 * list filters, as observable fields that views bind to. CommunityToolkit.Mvvm's
 * [ObservableProperty] turns each field into a public property that raises change notifications.
 * Form fields start at blank or default values, and each dialog has an open flag.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using AppWin.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A leading underscore is dropped from the generated name, so _tableFormBranchId becomes
    /// TableFormBranchId. Being nullable, it can hold no branch at all.
    /// </summary>
    [ObservableProperty] private int? _tableFormBranchId;
    [ObservableProperty] private string tableFormDescription = string.Empty;
    [ObservableProperty] private string tableFormStatus = "Available";

    [ObservableProperty] private bool isTableModalOpen;

    /// <summary>
    /// Choice lists start empty rather than null, so bindings always have a collection before any
    /// items are added.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SelectionItem<string>> tableStatusChoices = new();
    [ObservableProperty] private ObservableCollection<SelectionItem<string>> tableFilterStatusChoices = new();
    [ObservableProperty] private ObservableCollection<SelectionItem<int>> tableFilterBranchChoices = new();

    /// <summary>
    /// Filters default to "All", while the form statuses default to "Available" for tables and
    /// "Active" for categories and products.
    /// </summary>
    [ObservableProperty]
    private string tableFilterStatus = "All";

    [ObservableProperty]
    private int tableFilterBranchId;

    [ObservableProperty]
    private string tableFilterSearch = string.Empty;
    [ObservableProperty]
    private Category editingCategory;

    [ObservableProperty] private int? _categoryFormId;
    [ObservableProperty] private string categoryFormName = string.Empty;
    [ObservableProperty] private int? _categoryFormBranchId;
    [ObservableProperty] private string categoryFormDescription = string.Empty;
    [ObservableProperty] private string categoryFormStatus = "Active";

    [ObservableProperty] private bool isCategoryModalOpen;

    [ObservableProperty] private ObservableCollection<SelectionItem<string>> categoryStatusChoices = new();
    [ObservableProperty] private ObservableCollection<SelectionItem<string>> categoryFilterStatusChoices = new();
    [ObservableProperty] private ObservableCollection<SelectionItem<int>> categoryFilterBranchChoices = new();

    [ObservableProperty]
    private string categoryFilterStatus = "All";


    [ObservableProperty]
    private int categoryFilterBranchId;

    [ObservableProperty]
    private string categoryFilterSearch = string.Empty;
    /// <summary>
    /// Nullable, unlike editingCategory, so no product needs to be set here.
    /// </summary>
    [ObservableProperty] private Product? _editingProduct;

    [ObservableProperty] private int? _productFormId;
    [ObservableProperty] private int? _productFormCategoryId;
    [ObservableProperty] private string productFormName = string.Empty;
    /// <summary>
    /// Prices are kept as strings starting at "0", so form text is stored as typed and is not
    /// parsed here.
    /// </summary>
    [ObservableProperty] private string productFormSalePrice = "0";
    [ObservableProperty] private string productFormCostPrice = "0";
    /// <summary>
    /// Stock quantity defaults to 1, not 0.
    /// </summary>
    [ObservableProperty] private int _productFormStockQuantity = 1;
    [ObservableProperty] private string productFormImageUrl = string.Empty;
    [ObservableProperty] private string productFormDescription = string.Empty;
    [ObservableProperty] private string productFormStatus = "Active";
}
