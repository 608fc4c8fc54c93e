/*
 * Runs the signed-in session of the main window. Login stores the returned role, scopes and branch
 * ids, and ApplyPermissions turns them into tab flags and a filtered navigation list. Only the
 * permitted sections are then loaded. Logout and a successful password change both end in
 * ClearSession, which drops the token and resets every collection, flag and form so the next
 * sign-in starts empty. The overview section fetches summary and chart data for the chosen range
 * and branch, scales bars and y-axis ticks against the largest revenue, and shortens axis labels.
 * Reports turn the chosen dates, branch and status into an order query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AppWin.Models;
using AppWin.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Any failure from the call leaves LoginHtml empty instead of propagating.
    /// </summary>
    private async Task LoadLoginHtmlAsync()
    {
        try
        {
            LoginHtml = await _api.GetLoginMobileContentAsync();
        }
        catch
        {
            LoginHtml = string.Empty;
        }
    }

    private async Task LoginAsync()
    {
        try
        {
            var result = await _api.LoginAsync(Username, Password);
            // A null result or a missing token changes nothing and shows no toast; only an
            // exception reaches the error path.
            if (result?.token != null)
            {
                IsAuthenticated = true;
                roleLevel = result.user?.roleLevel;
                allowedScopes = result.user?.scopes ?? Array.Empty<string>();
                allowedBranchIds = result.user?.branchIds ?? Array.Empty<int>();
                // The display name falls back from full name to username to empty, and CurrentUser
                // appends the role level, e.g. "An (manager)".
                CurrentUserName = result.user?.fullName ?? result.user?.username ?? string.Empty;
                CurrentUser = $"{CurrentUserName} ({roleLevel})";
                ShowToast("Đăng nhập thành công", false);

                // Permissions must be applied before the loads below, because each load is gated
                // by a Show flag set here.
                ApplyPermissions();

                // Branches load regardless of scope. LoadOverviewAsync still returns early unless
                // SelectedModule is "overview", which RefreshVisibleNavItems sets only when
                // overview is the first visible item or was already selected.
                await LoadBranchesAsync();
                if (ShowCategoriesTab) await LoadCategoriesAsync();
                if (ShowProductsTab) await LoadProductsAsync();
                if (ShowOverviewTab) await LoadOverviewAsync();
                if (ShowOrdersTab) await LoadOrdersFirstPageAsync();
                if (ShowPermissionsTab) await LoadPermissionsAsync();
            }
        }
        catch (Exception ex)
        {
            // A failure in login or in any follow-up load signs the user out and drops the token,
            // even when a token was already received.
            ShowToast("Lỗi đăng nhập: " + ex.Message, true);
            IsAuthenticated = false;
            _api.ClearToken();
        }
    }

    private void ApplyPermissions()
    {
        // The admin role passes every scope check; other roles need the exact key in
        // allowedScopes, since string array Contains compares ordinally.
        bool IsScope(string key) => allowedScopes.Contains(key) || roleLevel == "admin";

        ShowOverviewTab = IsScope("overview");
        ShowOrdersTab = IsScope("orders");
        ShowProductsTab = IsScope("products");
        // The categories tab also opens for anyone who can see products.
        ShowCategoriesTab = IsScope("categories") || ShowProductsTab;
        ShowReportsTab = IsScope("reports");
        // The manager role sees settings without holding the settings scope.
        ShowSettingsTab = IsScope("settings") || roleLevel == "manager";
        ShowPermissionsTab = IsScope("permissions");
        // Branches and tables both come from the "tables" scope, so the two flags are always
        // equal.
        ShowBranchesTab = IsScope("tables");
        ShowTablesTab = IsScope("tables") || ShowBranchesTab;

        RefreshVisibleNavItems();
    }

    private void RefreshVisibleNavItems()
    {
        // The list is rebuilt in a fixed order. First throws if NavItems lacks a key, and during
        // login that exception ends in sign-out.
        VisibleNavItems.Clear();
        if (ShowOverviewTab) VisibleNavItems.Add(NavItems.First(n => n.Key == "overview"));
        if (ShowTablesTab) VisibleNavItems.Add(NavItems.First(n => n.Key == "tables"));
        if (ShowCategoriesTab) VisibleNavItems.Add(NavItems.First(n => n.Key == "categories"));
        if (ShowProductsTab) VisibleNavItems.Add(NavItems.First(n => n.Key == "products"));
        if (ShowOrdersTab) VisibleNavItems.Add(NavItems.First(n => n.Key == "orders"));
        if (ShowReportsTab) VisibleNavItems.Add(NavItems.First(n => n.Key == "reports"));
        if (ShowSettingsTab) VisibleNavItems.Add(NavItems.First(n => n.Key == "settings"));
        if (ShowPermissionsTab) VisibleNavItems.Add(NavItems.First(n => n.Key == "permissions"));

        // If the current module is no longer visible, the first visible one is selected, or empty
        // when nothing is allowed.
        if (!VisibleNavItems.Any(n => n.Key == SelectedModule))
        {
            SelectedModule = VisibleNavItems.FirstOrDefault()?.Key ?? string.Empty;
        }

        // When the menu cannot be toggled it is forced open, so it cannot stay collapsed with no
        // way to expand it.
        if (!CanToggleLeftMenu)
        {
            IsNavCollapsed = false;
        }

        // These notifications are raised by hand so bindings re-read values that depend on the
        // list and flags just changed.
        OnPropertyChanged(nameof(ShowLeftMenu));
        OnPropertyChanged(nameof(CanToggleLeftMenu));
        OnPropertyChanged(nameof(LeftMenuColumnWidth));
        OnPropertyChanged(nameof(MainContentMargin));
        OnPropertyChanged(nameof(ShowNoPermissionState));
    }

    /// <summary>
    /// Does nothing while toggling is not allowed.
    /// </summary>
    private void ToggleNavMenu()
    {
        if (!CanToggleLeftMenu)
        {
            return;
        }

        IsNavCollapsed = !IsNavCollapsed;
    }

    private async Task LogoutAsync()
    {
        // Without a session there is nothing to end, and no toast is shown.
        if (!IsAuthenticated)
        {
            return;
        }

        try
        {
            // Local state is cleared below whether or not this call succeeds.
            await _api.LogoutAsync();
        }
        catch
        {
            // Always clear local session even if network logout fails.
        }

        ClearSession();
        ShowToast("Đã đăng xuất", false);
    }

    /// <summary>
    /// Inputs are cleared on open as well as close, so an earlier attempt never pre-fills the
    /// dialog.
    /// </summary>
    private void OpenChangePassword()
    {
        CurrentPasswordInput = string.Empty;
        NewPasswordInput = string.Empty;
        ConfirmPasswordInput = string.Empty;
        IsChangePasswordOpen = true;
    }

    private void CloseChangePassword()
    {
        CurrentPasswordInput = string.Empty;
        NewPasswordInput = string.Empty;
        ConfirmPasswordInput = string.Empty;
        IsChangePasswordOpen = false;
    }

    private async Task ChangePasswordAsync()
    {
        if (!IsAuthenticated)
        {
            return;
        }

        try
        {
            // The checks run in order, and the first failure shows one toast and returns before
            // any API call. For example, a new password "abc" stops at the length check even if
            // the confirmation matches.
            if (string.IsNullOrWhiteSpace(CurrentPasswordInput))
            {
                ShowToast("Vui lòng nhập mật khẩu hiện tại", true);
                return;
            }

            if (string.IsNullOrWhiteSpace(NewPasswordInput))
            {
                ShowToast("Vui lòng nhập mật khẩu mới", true);
                return;
            }

            // Length counts UTF-16 characters; four is the minimum accepted.
            if (NewPasswordInput.Length < 4)
            {
                ShowToast("Mật khẩu mới phải có ít nhất 4 ký tự", true);
                return;
            }

            // The comparison is ordinal, so "Abcd" and "abcd" do not match.
            if (!string.Equals(NewPasswordInput, ConfirmPasswordInput, StringComparison.Ordinal))
            {
                ShowToast("Xác nhận mật khẩu mới không khớp", true);
                return;
            }

            if (string.Equals(CurrentPasswordInput, NewPasswordInput, StringComparison.Ordinal))
            {
                ShowToast("Mật khẩu mới phải khác mật khẩu hiện tại", true);
                return;
            }

            // If this throws, the outer catch shows the error and the session and dialog stay
            // open.
            await _api.ChangePasswordAsync(CurrentPasswordInput, NewPasswordInput);

            // A failed server logout is ignored. The local session is cleared anyway, so the user
            // must sign in again with the new password.
            try
            {
                await _api.LogoutAsync();
            }
            catch
            {
            }

            CloseChangePassword();
            ClearSession();
            ShowToast("Đổi mật khẩu thành công. Vui lòng đăng nhập lại.", false);
        }
        catch (Exception ex)
        {
            ShowToast("Lỗi đổi mật khẩu: " + ex.Message, true);
        }
    }

    /// <summary>
    /// The token is dropped first, so no later call made during the reset goes out with the old
    /// session.
    /// </summary>
    private void ClearSession()
    {
        _api.ClearToken();
        IsAuthenticated = false;
        CurrentUser = string.Empty;
        CurrentUserName = string.Empty;
        roleLevel = null;
        allowedScopes = Array.Empty<string>();
        allowedBranchIds = Array.Empty<int>();
        VisibleNavItems.Clear();
        // The menu returns to collapsed, matching the signed-out layout.
        IsNavCollapsed = true;
        OnPropertyChanged(nameof(ShowLeftMenu));
        OnPropertyChanged(nameof(CanToggleLeftMenu));
        OnPropertyChanged(nameof(LeftMenuColumnWidth));
        OnPropertyChanged(nameof(MainContentMargin));
        OnPropertyChanged(nameof(ShowNoPermissionState));
        // Clearing the module after the visibility notifications leaves no section selected while
        // no tabs exist.
        SelectedModule = string.Empty;

        IsOrderCreateOpen = false;
        IsProductModalOpen = false;
        IsPrinterSettingsOpen = false;
        IsStoreBranchSettingsOpen = false;
        // Fresh collection instances are assigned instead of clearing the old ones, so bound views
        // receive new empty lists.
        Orders = new ObservableCollection<Order>();
        OrderProducts = new ObservableCollection<Product>();
        OrderTables = new ObservableCollection<Table>();
        OrderCart = new ObservableCollection<OrderCartItem>();

        IsUserModalOpen = false;
        Branches = new ObservableCollection<Branch>();
        Tables = new ObservableCollection<Table>();
        Categories = new ObservableCollection<Category>();
        Products = new ObservableCollection<Product>();
        Users = new ObservableCollection<PermissionUser>();
        allPermissionUsers = new List<PermissionUser>();
        Roles = new ObservableCollection<PermissionRole>();
        // The permission branch filter keeps its "all" entry with id 0, which is also the reset
        // filter value.
        PermissionFilterBranchChoices = new ObservableCollection<SelectionItem<int>> { new(0, "Tất cả", false) };
        PermissionFilterBranchId = 0;
        PermissionFilterSearch = string.Empty;
        BranchChoices = new ObservableCollection<SelectionItem<int>>();
        RoleChoices = new ObservableCollection<SelectionItem<int>>();
        ScopeChoices = new ObservableCollection<SelectionItem<string>>();
        OrderBranchChoices = new ObservableCollection<Branch>();
        OrderTableChoices = new ObservableCollection<Table>();
        OverviewBranchChoices = new ObservableCollection<Branch>();
        OverviewChartPoints = new ObservableCollection<OverviewChartPoint>();
        OverviewYAxisTicks = new ObservableCollection<OverviewYAxisTick>();
        OverviewRevenue = 0;
        OverviewOrderCount = 0;
        OverviewAverageOrder = 0;
        ShowOverviewBranchFilter = false;
        SelectedOverviewBranch = null;

        SettingsBranchId = null;
        SettingsBranchName = string.Empty;
        SettingsBranchAddress = string.Empty;
        SettingsBranchDescription = string.Empty;

        // ResetUserForm clears the user editing form.
        ResetUserForm();
    }

    private void InitializeReportCards()
    {
        // Three fixed cards are built; their Key values are what SelectedReportKey holds.
        ReportCards = new ObservableCollection<ReportCard>
        {
            new()
            {
                Key = "report-items",
                Title = "Báo cáo chi tiết hàng bán",
                Subtitle = "Số lượng và doanh thu",
                Icon = MaterialDesignThemes.Wpf.PackIconKind.PackageVariant,
                Accent = "#22c55e",
                AccentLight = "#dcfce7"
            },
            new()
            {
                Key = "report-sales",
                Title = "Báo cáo doanh số bán hàng",
                Subtitle = "Theo ngày",
                Icon = MaterialDesignThemes.Wpf.PackIconKind.ChartLine,
                Accent = "#16a34a",
                AccentLight = "#d1fae5"
            },
            new()
            {
                Key = "report-monthly",
                Title = "Doanh số nhóm theo tháng",
                Subtitle = "Tổng theo tháng",
                Icon = MaterialDesignThemes.Wpf.PackIconKind.CalendarMonth,
                Accent = "#10b981",
                AccentLight = "#ccfbf1"
            }
        };

        // The first card is selected only when no key is set, so an earlier selection survives a
        // rebuild.
        if (string.IsNullOrWhiteSpace(SelectedReportKey) && ReportCards.Any())
        {
            SelectedReportKey = ReportCards[0].Key;
        }
    }

    private void SelectOverviewRange(string range)
    {
        // " Week " becomes "week"; blank or unknown values such as "year" become "today".
        var normalized = string.IsNullOrWhiteSpace(range) ? "today" : range.Trim().ToLowerInvariant();
        if (normalized != "today" && normalized != "week" && normalized != "month")
        {
            normalized = "today";
        }

        // Choosing the current range again still reloads, but only while the overview is on
        // screen.
        if (OverviewRange == normalized)
        {
            if (SelectedModule == "overview")
            {
                LoadOverviewCommand.Execute(null);
            }
            return;
        }

        OverviewRange = normalized;

        if (SelectedModule == "overview")
        {
            LoadOverviewCommand.Execute(null);
        }
    }

    private async Task LoadOverviewAsync()
    {
        // Does nothing when signed out, without the overview scope, or while another module is
        // shown.
        if (!IsAuthenticated || !ShowOverviewTab || SelectedModule != "overview")
        {
            return;
        }

        // The flag blocks re-entry; a second call during a load returns at once and is not queued.
        if (IsOverviewLoading)
        {
            return;
        }
        IsOverviewLoading = true;

        try
        {
            var selectedBranchId = SelectedOverviewBranch?.branch_id;
            var result = await _api.GetOverviewAsync(selectedBranchId, OverviewRange);
            var summaryRevenue = result.summary?.revenue ?? 0;
            var summaryOrders = result.summary?.orderCount ?? 0;

            OverviewRevenue = summaryRevenue;
            OverviewOrderCount = summaryOrders;
            // For example, revenue 1,500,000 over 3 orders averages 500,000, and zero orders
            // yields 0 instead of dividing by zero.
            OverviewAverageOrder = summaryOrders > 0 ? summaryRevenue / summaryOrders : 0;

            var labels = result.chart?.labels ?? new List<string>();
            var revenueByLabel = result.chart?.revenue ?? new List<decimal>();
            var ordersByLabel = result.chart?.orders ?? new List<int>();
            var maxRevenue = revenueByLabel.Count > 0 ? revenueByLabel.Max() : 0;
            const double chartMaxHeight = 220;
            var points = new List<OverviewChartPoint>();

            for (var i = 0; i < labels.Count; i++)
            {
                // Labels set the number of points, and shorter revenue or order lists are padded
                // with 0.
                var revenue = i < revenueByLabel.Count ? revenueByLabel[i] : 0;
                var orders = i < ordersByLabel.Count ? ordersByLabel[i] : 0;
                // Bars scale to the largest revenue with an 8-pixel floor. With a maximum of
                // 2,000,000, revenue of 500,000 gives 0.25 × 220 = 55 and revenue of 0 gives 8. A
                // maximum of zero or below makes every bar 8.
                var height = maxRevenue <= 0
                    ? 8
                    : Math.Max(8, (double)(revenue / maxRevenue) * chartMaxHeight);

                points.Add(new OverviewChartPoint
                {
                    Label = NormalizeOverviewAxisLabel(labels[i]),
                    Revenue = revenue,
                    Orders = orders,
                    BarHeight = height
                });
            }

            OverviewChartPoints = new ObservableCollection<OverviewChartPoint>(points);
            OverviewYAxisTicks = new ObservableCollection<OverviewYAxisTick>(
                BuildOverviewYAxisTicks(maxRevenue, chartMaxHeight));
        }
        catch (Exception ex)
        {
            // On failure the totals are zeroed and the axis falls back to the default scale,
            // matching an empty chart.
            OverviewRevenue = 0;
            OverviewOrderCount = 0;
            OverviewAverageOrder = 0;
            OverviewChartPoints = new ObservableCollection<OverviewChartPoint>();
            OverviewYAxisTicks = new ObservableCollection<OverviewYAxisTick>(
                BuildOverviewYAxisTicks(0, 220));
            ShowToast("Không tải được tổng quan: " + ex.Message, true);
        }
        finally
        {
            // Runs on success and on failure, so a failed load never blocks later loads.
            IsOverviewLoading = false;
        }
    }

    private string NormalizeOverviewAxisLabel(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // In month range "15/06" becomes "15". A non-numeric first part falls through and the raw
        // text is returned.
        if (OverviewRange == "month")
        {
            var parts = value.Split('/');
            if (parts.Length > 0 && int.TryParse(parts[0], out var day))
            {
                return day.ToString();
            }
        }

        // In today range "09h" becomes "9" and "14H" becomes "14", with the suffix removed
        // case-insensitively.
        if (OverviewRange == "today" &&
            int.TryParse(value.Replace("h", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), out var hour))
        {
            return hour.ToString();
        }

        return value;
    }

    private static DateTime StartOfWeek(DateTime date)
    {
        // Counts days back to Monday: Sunday gives (7 + 0 − 1) % 7 = 6, Wednesday gives 2, and
        // Monday gives 0.
        var diff = (7 + (int)date.DayOfWeek - (int)DayOfWeek.Monday) % 7;
        return date.Date.AddDays(-diff);
    }

    private IEnumerable<OverviewYAxisTick> BuildOverviewYAxisTicks(decimal maxRevenue, double chartMaxHeight)
    {
        const int tickCount = 4;
        // A maximum of zero or below uses 1,000,000 so the axis still has labelled steps.
        var safeMax = maxRevenue <= 0 ? 1_000_000m : maxRevenue;
        var ticks = new List<OverviewYAxisTick>();

        // Five ticks run from top to bottom, and the top tick at position 0 carries the full
        // maximum. With a maximum of 2,000,000 the labels are 2M, 1.5M, 1M, 500K and 0 at
        // positions 0, 55, 110, 165 and 220.
        for (var i = 0; i <= tickCount; i++)
        {
            var ratio = i / (double)tickCount;
            var value = safeMax * (decimal)(1 - ratio);
            ticks.Add(new OverviewYAxisTick
            {
                Label = FormatCompactCurrency(value),
                Position = ratio * chartMaxHeight
            });
        }

        return ticks;
    }

    private static string FormatCompactCurrency(decimal amount)
    {
        // Whole millions drop the decimal, so 2,000,000 gives "2M" and 1,500,000 gives "1.5M".
        if (amount >= 1_000_000m)
        {
            var millions = amount / 1_000_000m;
            return millions == decimal.Truncate(millions)
                ? $"{millions:0}M"
                : $"{millions:0.#}M";
        }

        if (amount >= 1000m)
        {
            var thousands = amount / 1000m;
            return thousands == decimal.Truncate(thousands)
                ? $"{thousands:0}K"
                : $"{thousands:0.#}K";
        }

        // Amounts below 1000, including negatives, are truncated toward zero, so 999.9 gives
        // "999".
        return $"{decimal.Truncate(amount):0}";
    }

    private void SelectReport(ReportCard card)
    {
        // A null card leaves the selection unchanged.
        if (card == null)
        {
            return;
        }

        SelectedReportKey = card.Key;
    }

    private async Task<List<Order>> LoadReportOrdersAsync()
    {
        // The end date is pushed to the last tick of its day, so orders placed on that whole day
        // are included. Both local times are then sent as UTC ISO 8601 strings.
        DateTime? startOfDay = ReportStartDate?.Date;
        DateTime? endOfDay = ReportEndDate?.Date.AddDays(1).AddTicks(-1);

        // With no branch chosen the branch id is 0, the table id is always 0, and a blank status
        // is sent as null.
        var filter = new OrderFilter
        {
            branchId = SelectedReportBranch?.branch_id ?? 0,
            tableId = 0,
            startDate = startOfDay?.ToUniversalTime().ToString("o"),
            endDate = endOfDay?.ToUniversalTime().ToString("o"),
            status = string.IsNullOrWhiteSpace(ReportStatusFilter) ? null : ReportStatusFilter
        };

        var result = await _api.GetOrdersAsync(filter);
        // A missing data list is returned as an empty list, so callers never receive null.
        return result.data ?? new List<Order>();
    }
}
