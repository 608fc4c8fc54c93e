/*
 * Holds the main window's state as private fields marked ObservableProperty. From each field, the
 * CommunityToolkit.Mvvm source generator makes a public property that raises PropertyChanged when
 * its value changes, so WPF bindings refresh. The fields fall into groups: report figures, printer
 * choices, branch and payment settings with their dialog flags, orders and their log, roles and
 * users, and the current branch, table and date range.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Printing;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using AppWin;
using AppWin.Models;
using AppWin.Services;

namespace AppWin.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Report figures start at zero until assigned; decimal keeps money totals exact.
        /// </summary>
        [ObservableProperty]
        private decimal reportTotalRevenue;

        [ObservableProperty]
        private int reportTotalOrders;

        [ObservableProperty]
        private int reportTotalItems;

        [ObservableProperty]
        private decimal reportAverageOrder;

        /// <summary>
        /// Starts as an empty collection, so a printer list bound to it shows no entries until it
        /// is filled.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> installedPrinters = new();

        /// <summary>
        /// Printer names default to empty strings rather than null.
        /// </summary>
        [ObservableProperty]
        private string invoicePrinterName = "";

        [ObservableProperty]
        private string kitchenPrinterName = "";

        [ObservableProperty]
        private bool isPrinterSettingsOpen;

        [ObservableProperty]
        private bool isStoreBranchSettingsOpen;

        /// <summary>
        /// Null means no branch id is set.
        /// </summary>
        [ObservableProperty]
        private int? settingsBranchId;

        [ObservableProperty]
        private string settingsBranchName = "";

        [ObservableProperty]
        private string settingsBranchAddress = "";

        [ObservableProperty]
        private string settingsBranchDescription = "";

        [ObservableProperty]
        private string bankName = "";

        [ObservableProperty]
        private string bankBin = "";

        [ObservableProperty]
        private string bankAccountNumber = "";

        [ObservableProperty]
        private string bankAccountName = "";

        /// <summary>
        /// Defaults to the literal {TABLE} token rather than an empty string.
        /// </summary>
        [ObservableProperty]
        private string bankNoteTemplate = "{TABLE}";

        [ObservableProperty]
        private string momoAccountNumber = "";

        [ObservableProperty]
        private string momoPhoneSuffix = "";

        [ObservableProperty]
        private bool isBankSettingsOpen;

        [ObservableProperty]
        private ObservableCollection<BankOption> bankOptions = new();

        [ObservableProperty]
        private BankOption? selectedBankOption;

        /// <summary>
        /// Replacing a whole collection raises PropertyChanged for the property, while adding to or
        /// removing from it raises only the collection's own change events.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Order> orders = new();

        [ObservableProperty]
        private Order? editingOrder;

        [ObservableProperty]
        private bool isOrderLogOpen;

        [ObservableProperty]
        private ObservableCollection<OrderLogAction> orderLogItems = new();

        [ObservableProperty]
        private ObservableCollection<PermissionRole> roles = new();

        [ObservableProperty]
        private ObservableCollection<PermissionUser> users = new();

        [ObservableProperty]
        private PermissionUser? selectedUser;

        [ObservableProperty]
        private Branch? selectedBranch;

        [ObservableProperty]
        private Table? selectedTable;

        /// <summary>
        /// Either end of the date range may be null, meaning unset.
        /// </summary>
        [ObservableProperty]
        private DateTime? startDate;

        [ObservableProperty]
        private DateTime? endDate;
    }
}
