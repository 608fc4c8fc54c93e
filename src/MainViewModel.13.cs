/*
 * Holds the main window's bindable state as private fields that CommunityToolkit.Mvvm's source
 * generator turns into public properties raising change notification, grouped into order
 * filtering, paging and status counts, and the user, permission, branch and table edit forms. The
 * class declares no methods, so views bind to the generated PascalCase properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
	/// <summary>
	/// Writing the field directly skips change notification, so set the generated OrderIdFilter
	/// property for bound views to update.
	/// </summary>
	[ObservableProperty]
	private string orderIdFilter = string.Empty;

	[ObservableProperty]
	private Models.Order? selectedOrder;

	[ObservableProperty]
	private bool showOrderBranchFilter;

	[ObservableProperty]
	private bool hasMoreOrders;

	[ObservableProperty]
	private bool isLoadingMoreOrders;

	/// <summary>
	/// Each count notifies on its own, so a summary bound to all four refreshes once per
	/// assignment.
	/// </summary>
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

	// User modal
	[ObservableProperty]
	private int? editingUserId;

	[ObservableProperty]
	private bool isUserModalOpen;

	[ObservableProperty]
	private string userUsername = string.Empty;

	[ObservableProperty]
	private string userPassword = string.Empty;

	[ObservableProperty]
	private string userFullName = string.Empty;

	[ObservableProperty]
	private string userPhone = string.Empty;

	[ObservableProperty]
	private string userEmail = string.Empty;

	[ObservableProperty]
	private string userRoleLevel = string.Empty;

	// User permission modal
	[ObservableProperty]
	private ObservableCollection<Models.SelectionItem<int>> permissionFilterBranchChoices = new();

	[ObservableProperty]
	private int permissionFilterBranchId;

	[ObservableProperty]
	private string permissionFilterSearch = string.Empty;

	/// <summary>
	/// Starts as an empty collection so bindings never see null; replacing it notifies through the
	/// property, while adding items notifies through ObservableCollection.
	/// </summary>
	[ObservableProperty]
	private ObservableCollection<Models.SelectionItem<int>> branchChoices = new();

	[ObservableProperty]
	private ObservableCollection<Models.SelectionItem<int>> roleChoices = new();

	[ObservableProperty]
	private ObservableCollection<Models.SelectionItem<string>> scopeChoices = new();

	[ObservableProperty]
	private string selectedModule = string.Empty;

	// Branch modal
	[ObservableProperty]
	private Models.Branch? editingBranch;

	[ObservableProperty]
	private int? branchFormId;

	[ObservableProperty]
	private string branchFormName = string.Empty;

	[ObservableProperty]
	private string branchFormAddress = string.Empty;

	[ObservableProperty]
	private string branchFormDescription = string.Empty;

	// Table modal
	[ObservableProperty]
	private Models.Table? editingTable;

	[ObservableProperty]
	private int? tableFormId;

	[ObservableProperty]
	private string tableFormName = string.Empty;

	[ObservableProperty]
	private string tableFormCode = string.Empty;

	/// <summary>
	/// Starts at zero, and the generated TableFormSeats setter raises notification only when the
	/// value actually changes.
	/// </summary>
	[ObservableProperty]
	private int tableFormSeats;
}
