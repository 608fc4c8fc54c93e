/*
 * Holds the bindable state for the order form, the order filters, the overview dashboard and
 * chart, and the sales reports. CommunityToolkit.Mvvm's source generator turns each private field
 * into a public PascalCase property that raises PropertyChanged only when the new value differs.
 * This part holds no logic, but the generator also emits partial On...Changed hooks that other
 * parts of the class may implement.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private Models.Table? orderFormTable;

    /// <summary>
    /// Nullable, so the form can hold no branch or table choice yet, which is distinct from an id
    /// of zero.
    /// </summary>
    [ObservableProperty]
    private int? orderFormBranchId;

    [ObservableProperty]
    private int? orderFormTableId;

    [ObservableProperty]
    private int orderFormDiscountPercent;

    /// <summary>
    /// Assigning a new collection raises a change for this property, while adding or removing items
    /// is reported by the ObservableCollection itself.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Models.SelectionItem<string>> orderStatusChoices;

    [ObservableProperty]
    private string orderStatusFilter;

    [ObservableProperty]
    private ObservableCollection<Models.SelectionItem<string>> orderPaymentMethodChoices;

    [ObservableProperty]
    private string orderPaymentMethodFilter;

    [ObservableProperty]
    private bool isOrderCreateOpen;

    [ObservableProperty]
    private ObservableCollection<Models.Branch> orderBranchChoices;

    [ObservableProperty]
    private ObservableCollection<Models.Table> orderTableChoices;

    [ObservableProperty]
    private ObservableCollection<Models.Branch> overviewBranchChoices;

    [ObservableProperty]
    private Models.Branch? selectedOverviewBranch;

    [ObservableProperty]
    private bool showOverviewBranchFilter;

    [ObservableProperty]
    private string overviewRange;

    [ObservableProperty]
    private bool isOverviewLoading;

    /// <summary>
    /// Decimal keeps currency amounts in base 10, so they avoid binary floating-point rounding.
    /// </summary>
    [ObservableProperty]
    private decimal overviewRevenue;

    [ObservableProperty]
    private int overviewOrderCount;

    [ObservableProperty]
    private decimal overviewAverageOrder;

    [ObservableProperty]
    private ObservableCollection<Models.OverviewChartPoint> overviewChartPoints;

    [ObservableProperty]
    private ObservableCollection<Models.OverviewYAxisTick> overviewYAxisTicks;

    [ObservableProperty]
    private ObservableCollection<Models.ReportCard> reportCards;

    [ObservableProperty]
    private string selectedReportKey;

    [ObservableProperty]
    private bool isReportLoading;

    /// <summary>
    /// Both report dates are nullable, so either end of the range can be left unset.
    /// </summary>
    [ObservableProperty]
    private DateTime? reportStartDate;

    [ObservableProperty]
    private DateTime? reportEndDate;

    [ObservableProperty]
    private Models.Branch? selectedReportBranch;

    [ObservableProperty]
    private ObservableCollection<Models.SelectionItem<string>> reportStatusChoices;

    [ObservableProperty]
    private string reportStatusFilter;

    [ObservableProperty]
    private ObservableCollection<Models.ProductSalesRow> reportProductRows;

    [ObservableProperty]
    private ObservableCollection<Models.DailySalesRow> reportDailyRows;

    [ObservableProperty]
    private ObservableCollection<Models.MonthlySalesRow> reportMonthlyRows;
}
