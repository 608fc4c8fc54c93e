/*
 * The app's backend jobs, each through ApiClient against the backend stand-in on 127.0.0.1
 * (BackendFixture), then the error paths ApiClient rests on: the server's reasons.message, then
 * its message, then the status line.
 */
using System.Globalization;
using System.Net;
using AppWin.Models;
using AppWin.Services;
using static AppWin.Tests.BackendFixture;

namespace AppWin.Tests;

/// <summary>
/// Tests in the backend collection do not run in parallel with each other, and rows one test
/// creates can stay on the server for the next. Each test therefore builds its own shops and uses
/// random names rather than expecting empty lists.
/// </summary>
[Collection("backend")]
public class ApiClientTests(BackendFixture fx)
{
    /// <summary>
    /// This is Vietnam wall-clock time (UTC+7), the zone the server's today, week and month follow.
    /// The order read-back and overview tests check times and chart positions against it.
    /// </summary>
    private static DateTime VietnamNow => DateTime.UtcNow.AddHours(7);

    /// <summary>
    /// A line carries only product id, quantity, note and gift flag, with no price. The totals
    /// asserted later therefore come from the server's product prices.
    /// </summary>
    private static CreateOrderItemRequest Item(Product product, int quantity, string? note = null, bool gift = false) =>
        new() { ProductId = product.product_id, Quantity = quantity, Note = note, IsGift = gift };

    /// <summary>
    /// Turns an upload result into the payload that the payment and proof-replacement calls take.
    /// uploaded_at goes out in round-trip "o" form, or null when the upload gave no time.
    /// </summary>
    private static OrderTransferProofPayload Payload(OrderTransferProof proof) =>
        new() { fileId = proof.file_id, fileName = proof.file_name, uploadedAt = proof.uploaded_at?.ToString("o") };

    [Fact]
    public async Task Login_ShowsTheNoticeWithoutAToken_RefusesAWrongPasswordWithTheServerMessage_AndGivesTheUser()
    {
        // This client has no token, yet the login notice still answers because that route is
        // exempt from the bearer check.
        var api = new ApiClient();
        Assert.StartsWith("<h3>", await api.GetLoginMobileContentAsync());

        // A wrong password throws a plain Exception carrying the server's refusal text. No token
        // is kept, so the client stays logged out.
        var refused = await Assert.ThrowsAsync<Exception>(() => api.LoginAsync(AdminUser, "sai"));
        Assert.Equal("Sai tên đăng nhập hoặc mật khẩu", refused.Message);
        Assert.Null(api.GetToken());

        // A successful login stores the returned token in the client. The branch list below only
        // succeeds because later calls send it.
        var result = await api.LoginAsync(AdminUser, AdminPassword);
        Assert.Equal(result!.token, api.GetToken());
        Assert.Equal(("admin", "Quản trị viên", "admin"), (result.user!.username, result.user.fullName, result.user.roleLevel));
        // The seeded admin holds every scope, permissions among them.
        Assert.Contains("permissions", result.user.scopes!);
        Assert.NotNull(await api.GetBranchesAsync());
    }

    [Fact]
    public async Task Branches_AreCreatedEditedAndDeleted()
    {
        var api = await fx.AdminAsync();
        // An 8-hex-digit Guid suffix keeps the name unique among branches other tests leave
        // behind, so the Single lookups find only this one.
        var name = "Chi nhánh " + Guid.NewGuid().ToString("N")[..8];

        // The save's result is not used, so the new branch is found again by its name.
        await api.SaveBranchAsync(new Branch { name = name, address = "1 Nguyễn Huệ", description = "Mở mới" });
        var created = (await api.GetBranchesAsync()).Single(b => b.name == name);
        Assert.Equal(("1 Nguyễn Huệ", "Mở mới"), (created.address, created.description));

        // The read-back object now carries its branch_id, so saving it edits that branch in place
        // instead of adding another.
        created.name = name + " Q3";
        created.address = "2 Võ Văn Tần";
        await api.SaveBranchAsync(created);
        var edited = (await api.GetBranchesAsync()).Single(b => b.branch_id == created.branch_id);
        Assert.Equal((name + " Q3", "2 Võ Văn Tần"), (edited.name, edited.address));

        await api.DeleteBranchAsync(created.branch_id);
        Assert.DoesNotContain(await api.GetBranchesAsync(), b => b.branch_id == created.branch_id);
    }

    [Fact]
    public async Task Tables_AreCreatedInTheHeaderBranch_ListedByBranch_EditedAndDeleted()
    {
        var api = await fx.AdminAsync();
        // The assertions below rely on each new shop already having one table named Bàn 1 and a
        // category named Đồ uống.
        var shop = await NewShopAsync(api);
        var other = await NewShopAsync(api);

        // The table has no branch_id, so it takes the branch given as the second argument.
        var saved = await api.SaveTableAsync(new Table { name = "Bàn 2", seats = 6, status = "active" }, shop.Branch.branch_id);
        Assert.Equal(shop.Branch.branch_id, saved!.branch_id);
        Assert.Equal(new[] { "Bàn 1", "Bàn 2" }, (await api.GetTablesAsync(shop.Branch.branch_id)).Select(t => t.name).Order());
        // With no branch id the list spans branches, so tables from both shops show up.
        var all = await api.GetTablesAsync();
        Assert.Contains(all, t => t.table_id == other.Table.table_id);
        Assert.Contains(all, t => t.table_id == saved.table_id);

        saved.name = "Bàn VIP";
        saved.status = "deactive";
        // With no branch argument the save still edits the row by its table_id, and the status can
        // move to deactive.
        var edited = await api.SaveTableAsync(saved);
        Assert.Equal((saved.table_id, "Bàn VIP", "deactive"), (edited!.table_id, edited.name, edited.status));

        // After the delete only the shop's first table, Bàn 1, is left.
        await api.DeleteTableAsync(saved.table_id, shop.Branch.branch_id);
        Assert.Equal(new[] { "Bàn 1" }, (await api.GetTablesAsync(shop.Branch.branch_id)).Select(t => t.name));
    }

    [Fact]
    public async Task Categories_AreFilteredByBranchAndStatus_Edited_AndOneWithProductsIsNotDeleted()
    {
        var api = await fx.AdminAsync();
        // The single product lands in the Đồ uống category, which is what blocks that category's
        // deletion below.
        var shop = await NewShopAsync(api, ("Cà phê sữa", 25000));
        var branchId = shop.Branch.branch_id;

        // The new category is saved as deactive. The unfiltered list therefore shows both
        // categories, while the "active" filter shows only Đồ uống.
        await api.SaveCategoryAsync(new Category { name = "Bánh ngọt", status = "deactive" }, branchId);
        Assert.Equal(new[] { "Bánh ngọt", "Đồ uống" }, (await api.GetCategoriesAsync(branchId)).Select(c => c.name).Order());
        Assert.Equal(new[] { "Đồ uống" }, (await api.GetCategoriesAsync(branchId, "active")).Select(c => c.name));

        var cakes = (await api.GetCategoriesAsync(branchId)).Single(c => c.name == "Bánh ngọt");
        cakes.status = "active";
        cakes.description = "Bánh làm trong ngày";
        // Saving the read-back category edits it. Once active, it passes the status filter
        // carrying its new description.
        await api.SaveCategoryAsync(cakes);
        Assert.Equal("Bánh làm trong ngày", (await api.GetCategoriesAsync(branchId, "active")).Single(c => c.name == "Bánh ngọt").description);

        // A category that still holds a product is refused with the server's text as a plain
        // Exception. The empty Bánh ngọt is then deleted.
        var refused = await Assert.ThrowsAsync<Exception>(() => api.DeleteCategoryAsync(shop.Category.category_id, branchId));
        Assert.Equal("Không thể xóa danh mục đang có hàng hóa", refused.Message);
        await api.DeleteCategoryAsync(cakes.category_id, branchId);
        Assert.Equal(new[] { "Đồ uống" }, (await api.GetCategoriesAsync(branchId)).Select(c => c.name));
    }

    [Fact]
    public async Task Products_AreFilteredByBranchCategoryAndSearch_TakeTheirCategorysBranch_AndAreEditedAndDeleted()
    {
        var api = await fx.AdminAsync();
        var shop = await NewShopAsync(api, ("Trà sữa trân châu", 30000), ("Cà phê sữa đá", 25000));
        // The other shop has a similarly named product, which checks that listing and search stay
        // inside the requested branch.
        var other = await NewShopAsync(api, ("Trà sữa matcha", 35000));
        var branchId = shop.Branch.branch_id;
        // Here the branch travels inside the Category object rather than as a separate argument.
        await api.SaveCategoryAsync(new Category { branch_id = branchId, name = "Bánh" });
        var cakes = (await api.GetCategoriesAsync(branchId)).Single(c => c.name == "Bánh");

        // The header names the other branch, but the category's branch wins.
        await api.SaveProductAsync(new Product { category_id = cakes.category_id, name = "Bánh flan", status = "active" }, 15000, 5000, other.Branch.branch_id);
        Assert.Equal(new[] { "Bánh flan", "Cà phê sữa đá", "Trà sữa trân châu" }, (await api.GetProductsAsync(branchId)).Select(p => p.name).Order());
        Assert.Equal(new[] { "Bánh flan" }, (await api.GetProductsAsync(branchId, cakes.category_id)).Select(p => p.name));
        // The upper-case query still finds Trà sữa trân châu, so the search ignores case. It stays
        // within the branch, so the other shop's Trà sữa matcha is left out.
        Assert.Equal(new[] { "Trà sữa trân châu" }, (await api.GetProductsAsync(branchId, null, "TRÀ SỮA")).Select(p => p.name));

        var flan = (await api.GetProductsAsync(branchId, cakes.category_id)).Single();
        flan.name = "Bánh flan caramel";
        // Sale and cost prices are separate arguments rather than fields read from the Product. So
        // 18000 and 6000 replace the earlier 15000 and 5000.
        await api.SaveProductAsync(flan, 18000, 6000, branchId);
        var edited = (await api.GetProductsAsync(branchId, cakes.category_id)).Single();
        Assert.Equal(("Bánh flan caramel", 18000m, 6000m), (edited.name, edited.sale_price, edited.cost_price));

        await api.DeleteProductAsync(flan.product_id, branchId);
        Assert.Empty(await api.GetProductsAsync(branchId, cakes.category_id));
    }

    [Fact]
    public async Task Orders_AreListedNewestFirst_WithFiltersPagesAndSummaryCounts()
    {
        var api = await fx.AdminAsync();
        var shop = await NewShopAsync(api, ("Trà sữa", 30000), ("Bánh mì", 25000));
        var (tea, bread) = (shop.Products[0], shop.Products[1]);
        // The orders are created first, then takeaway, then third, so their ids rise in that
        // order. A table id of -1 marks the takeaway.
        var first = await NewOrderAsync(api, shop, shop.Table.table_id, 0, Item(tea, 2));
        var takeaway = await NewOrderAsync(api, shop, -1, 0, Item(bread, 1));
        var third = await NewOrderAsync(api, shop, shop.Table.table_id, 0, Item(tea, 1));
        // Only the third order is paid, by cash; the other two stay active.
        await api.UpdateOrderStatusAsync(third.order_id, "paid", "cash", null, shop.Branch.branch_id);

        // Every query is pinned to this shop's branch. tableId becomes 0 when unset, while ??=
        // keeps the -1 of the takeaway filter.
        Task<OrderResponse> List(OrderFilter filter)
        {
            filter.branchId = shop.Branch.branch_id;
            filter.tableId ??= 0;
            return api.GetOrdersAsync(filter);
        }
        int[] Ids(OrderResponse response) => response.data!.Select(o => o.order_id).ToArray();

        var all = await List(new OrderFilter());
        // Newest first gives third, takeaway, first. The summary counts 3 orders: 2 active, 1
        // paid, 0 canceled.
        Assert.Equal(new[] { third.order_id, takeaway.order_id, first.order_id }, Ids(all));
        Assert.Equal(3, all.total);
        Assert.Equal((3, 2, 1, 0), (all.summary!.orderCount, all.summary.activeCount, all.summary.paidCount, all.summary.canceledCount));

        // Page 2 at 2 per page skips third and takeaway and holds only first. total still counts
        // all 3 matches, not just the page.
        var secondPage = await List(new OrderFilter { page = 2, limit = 2 });
        Assert.Equal(new[] { first.order_id }, Ids(secondPage));
        Assert.Equal(3, secondPage.total);

        var takeaways = await List(new OrderFilter { tableId = -1 });
        // A takeaway order shows Mua về in place of a table name.
        Assert.Equal("Mua về", takeaways.data!.Single().table_name);
        Assert.Equal(new[] { third.order_id }, Ids(await List(new OrderFilter { status = "paid", paymentMethod = "cash" })));
        // The order code filter takes the order id as text.
        Assert.Equal(new[] { first.order_id }, Ids(await List(new OrderFilter { orderCode = first.order_id.ToString() })));

        // "o" on a UTC DateTime writes a Z suffix. A window from an hour before now to an hour
        // after holds all three orders; a start an hour ahead holds none.
        var now = DateTime.UtcNow;
        var window = await List(new OrderFilter { startDate = now.AddHours(-1).ToString("o"), endDate = now.AddHours(1).ToString("o") });
        Assert.Equal(3, window.total);
        Assert.Empty((await List(new OrderFilter { startDate = now.AddHours(1).ToString("o") })).data!);
    }

    [Fact]
    public async Task Order_IsReadBackWithLinesSnapshotAndLog_AndAnUpdateIsPricedAgainFromTheProducts()
    {
        var api = await fx.AdminAsync();
        var shop = await NewShopAsync(api, ("Trà sữa", 30000), ("Bánh mì", 25000));
        var (tea, bread) = (shop.Products[0], shop.Products[1]);
        // The order has 10 percent off. The tea's note has spaces around it, and the bread is a
        // gift.
        var order = await NewOrderAsync(api, shop, shop.Table.table_id, 10, Item(tea, 2, " ít đá "), Item(bread, 1, gift: true));

        var detail = (await api.GetOrderDetailAsync(order.order_id, shop.Branch.branch_id))!;
        // The tea costs 2 × 30000 = 60000 and the gift bread adds 0. Taking 10 percent off 60000
        // gives 54000.
        Assert.Equal((54000m, 10m, "active"), (detail.total_amount, detail.discount_percent, detail.status));
        Assert.Equal((shop.Branch.name, "Bàn 1"), (detail.branch_name, detail.table_name));
        // The assertion expects created_at read back in Vietnam time, within five minutes of now.
        Assert.InRange(detail.created_at, VietnamNow.AddMinutes(-5), VietnamNow.AddMinutes(5));
        var lines = detail.items!.Select(i => (i.product_name, i.category_name, i.unit_price, i.quantity, i.line_total, i.note, i.is_gift));
        // The note comes back trimmed. The gift line keeps its unit price of 25000 but has a line
        // total of 0.
        Assert.Equal(new (string?, string?, decimal, int, decimal, string?, bool?)[]
        {
            ("Trà sữa", "Đồ uống", 30000m, 2, 60000m, "ít đá", false),
            ("Bánh mì", "Đồ uống", 25000m, 1, 0m, null, true)
        }, lines);
        Assert.Equal(2, detail.snapshot!.items!.Count);
        // The creation entry names the admin by full name, not by username.
        Assert.Equal(("Tạo đơn", "Quản trị viên"), (detail.log_action!.Single().action, detail.log_action!.Single().created_by));

        // The tea's price rises to 35000 after the order exists. This shows the update below
        // prices its lines from the product as it stands now, not from the order's old unit price.
        await api.SaveProductAsync(tea, 35000, 15000, shop.Branch.branch_id);
        // The update moves the order to takeaway, sets the discount to 20 and drops the bread's
        // gift flag.
        await api.UpdateOrderAsync(order.order_id, new CreateOrderRequest
        {
            BranchId = shop.Branch.branch_id,
            TableId = -1,
            DiscountPercent = 20,
            Items = { Item(tea, 3), Item(bread, 2) }
        });
        var updated = (await api.GetOrderDetailAsync(order.order_id))!;
        // 3 × 35000 = 105000 plus 2 × 25000 = 50000 makes 155000. Taking 20 percent off gives
        // 124000.
        Assert.Equal((124000m, 20m, "Mua về"), (updated.total_amount, updated.discount_percent, updated.table_name));
        Assert.Equal(new[] { 105000m, 50000m }, updated.items!.Select(i => i.line_total));
        Assert.NotNull(updated.updated_at);
        Assert.Equal(new[] { "Tạo đơn", "Cập nhật đơn" }, updated.log_action!.Select(l => l.action));
    }

    [Fact]
    public async Task BankTransferPayment_KeepsTheUploadedProof_WhoseBytesReadBack_ThenItIsReplacedAndDeleted()
    {
        var api = await fx.AdminAsync();
        var shop = await NewShopAsync(api, ("Cơm tấm", 45000));
        var branchId = shop.Branch.branch_id;
        var order = await NewOrderAsync(api, shop, shop.Table.table_id, 0, Item(shop.Products[0], 2));
        // The proof files live in a new temp folder. The finally block removes it even when an
        // assertion fails.
        var folder = Directory.CreateTempSubdirectory("appwin-proof-");
        try
        {
            var firstPath = Path.Combine(folder.FullName, "chuyen khoan.png");
            // These bytes only need to come back identical through the server.
            var firstBytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4, 5 };
            File.WriteAllBytes(firstPath, firstBytes);
            var uploaded = (await api.UploadTransferProofAsync(firstPath, branchId))!;
            // The view URL points at the same server the fixture started.
            Assert.StartsWith(fx.BaseUrl, uploaded.view_url);
            Assert.NotNull(uploaded.uploaded_at);

            // Paying by bank_transfer attaches the uploaded proof through its payload. The
            // snapshot then holds the method and the same file id and name.
            await api.UpdateOrderStatusAsync(order.order_id, "paid", "bank_transfer", Payload(uploaded), branchId);
            var paid = (await api.GetOrderDetailAsync(order.order_id, branchId))!;
            Assert.Equal(("paid", "bank_transfer"), (paid.status, paid.snapshot!.payment_method));
            var proof = paid.snapshot.transfer_proof!;
            Assert.Equal((uploaded.file_id, uploaded.file_name), (proof.file_id, proof.file_name));
            Assert.Equal(firstBytes, await api.GetTransferProofBytesAsync(proof.view_url));
            // With no view URL the file name is looked up under APPWIN_FILES_URL.
            Assert.Equal(firstBytes, await api.GetTransferProofBytesAsync(null, proof.file_name));

            var secondPath = Path.Combine(folder.FullName, "anh moi.jpg");
            var secondBytes = new byte[] { 0xFF, 0xD8, 0xFF, 9, 8, 7 };
            File.WriteAllBytes(secondPath, secondBytes);
            // A second upload replaces the order's proof. The read-back proof has the new name and
            // serves the new bytes.
            var replacement = (await api.UploadTransferProofAsync(secondPath, branchId))!;
            await api.UpdateOrderTransferProofAsync(order.order_id, Payload(replacement), branchId);
            var replaced = (await api.GetOrderDetailAsync(order.order_id, branchId))!.snapshot!.transfer_proof!;
            Assert.Equal(replacement.file_name, replaced.file_name);
            Assert.Equal(secondBytes, await api.GetTransferProofBytesAsync(replaced.view_url));

            // Deleting the proof leaves the snapshot's transfer_proof as null.
            await api.DeleteOrderTransferProofAsync(order.order_id, branchId);
            var cleared = (await api.GetOrderDetailAsync(order.order_id, branchId))!;
            Assert.Null(cleared.snapshot!.transfer_proof);
            // Each payment and proof change adds one log entry, in the order it happened. The
            // payment entry names the method in brackets.
            Assert.Equal(
                new[] { "Tạo đơn", "Thanh toán (Chuyển khoản)", "Cập nhật ảnh chuyển khoản", "Xóa ảnh chuyển khoản" },
                cleared.log_action!.Select(l => l.action));
        }
        finally
        {
            // recursive: true is needed because the folder still holds both written files.
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task Cancelling_EndsAnActiveOrder_WhichThenCannotChangeStatusAgain()
    {
        var api = await fx.AdminAsync();
        var shop = await NewShopAsync(api, ("Bún chả", 40000));
        var order = await NewOrderAsync(api, shop, shop.Table.table_id, 0, Item(shop.Products[0], 1));

        // Cancelling needs no payment method or proof.
        await api.UpdateOrderStatusAsync(order.order_id, "canceled", null, null, shop.Branch.branch_id);
        var canceled = (await api.GetOrderDetailAsync(order.order_id))!;
        Assert.Equal(("canceled", "canceled"), (canceled.status, canceled.snapshot!.status));
        // A canceled order keeps no payment method in its snapshot.
        Assert.Null(canceled.snapshot.payment_method);
        Assert.Equal("Hủy đơn", canceled.log_action!.Last().action);

        // A canceled order is finished. Paying it is refused with the server's text, and its
        // status stays canceled.
        var refused = await Assert.ThrowsAsync<Exception>(() => api.UpdateOrderStatusAsync(order.order_id, "paid", "cash"));
        Assert.Equal("Đơn hàng đã kết thúc, không thể thanh toán hoặc hủy", refused.Message);
        Assert.Equal("canceled", (await api.GetOrderDetailAsync(order.order_id))!.status);
    }

    [Fact]
    public async Task Overview_SumsThePaidOrdersOfTheBranch_ByHourTodayAndByDayThisWeekAndMonth()
    {
        var api = await fx.AdminAsync();
        var shop = await NewShopAsync(api, ("Phở bò", 50000));
        var pho = shop.Products[0];
        var branchId = shop.Branch.branch_id;
        // Four orders of a 50000 dish are made, and only the two that get paid count toward
        // revenue.
        var paidByCash = await NewOrderAsync(api, shop, shop.Table.table_id, 10, Item(pho, 2));
        var paidByCard = await NewOrderAsync(api, shop, -1, 0, Item(pho, 1));
        var canceled = await NewOrderAsync(api, shop, -1, 0, Item(pho, 1));
        await NewOrderAsync(api, shop, -1, 0, Item(pho, 3));
        // These status calls pass no branch id and still take effect.
        await api.UpdateOrderStatusAsync(paidByCash.order_id, "paid", "cash");
        await api.UpdateOrderStatusAsync(paidByCard.order_id, "paid", "card");
        await api.UpdateOrderStatusAsync(canceled.order_id, "canceled");

        var today = await api.GetOverviewAsync(branchId, "today");
        // Cash pays 2 × 50000 less 10 percent, which is 90000; the card adds 50000, for 140000
        // from 2 orders. The canceled order and the still-active three-dish order are left out.
        Assert.Equal((140000m, 2), (today.summary!.revenue, today.summary.orderCount));
        // The today chart has 24 hourly slots labelled 00h to 23h, and their sums match the
        // summary.
        Assert.Equal(Enumerable.Range(0, 24).Select(h => $"{h:00}h"), today.chart!.labels!);
        Assert.Equal((140000m, 2), (today.chart.revenue!.Sum(), today.chart.orders!.Sum()));

        var day = VietnamNow.Date;
        // This finds Monday of the current Vietnam week. DayOfWeek counts Sunday as 0, so (d + 6)
        // % 7 is the number of days since Monday: Sunday gives 6, Wednesday gives 2.
        var monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
        var week = await api.GetOverviewAsync(branchId, "week");
        // The week labels are the seven dates from that Monday, written dd/MM. Both paid orders
        // fall in today's slot, at the index of days since Monday.
        Assert.Equal(Enumerable.Range(0, 7).Select(d => monday.AddDays(d).ToString("dd/MM", CultureInfo.InvariantCulture)), week.chart!.labels!);
        Assert.Equal((140000m, 2), (week.chart.revenue![(day - monday).Days], week.chart.orders![(day - monday).Days]));

        var month = await api.GetOverviewAsync(branchId, "month");
        // The month chart has one slot per day of the current month, and today sits at index Day −
        // 1.
        Assert.Equal(DateTime.DaysInMonth(day.Year, day.Month), month.chart!.labels!.Count);
        Assert.Equal(day.ToString("dd/MM", CultureInfo.InvariantCulture), month.chart.labels[day.Day - 1]);
        Assert.Equal((140000m, 2), (month.summary!.revenue, month.chart.orders![day.Day - 1]));
    }

    [Fact]
    public async Task StaffAccounts_AreCreatedListedAndEdited_AndLogInWithTheirScopesAndBranches()
    {
        var api = await fx.AdminAsync();
        var roles = await api.GetPermissionRolesAsync();
        // Roles come back in the order they were seeded, with their descriptions.
        Assert.Equal(new[] { "admin", "manager", "staff" }, roles.Select(r => r.name));
        Assert.Equal("Nhân viên", roles.Single(r => r.name == "staff").description);

        var shop = await NewShopAsync(api);
        var other = await NewShopAsync(api);
        // The Guid suffix keeps the username new on a server that keeps accounts made by other
        // tests.
        var username = "nv" + Guid.NewGuid().ToString("N")[..6];
        await api.CreatePermissionUserAsync(new PermissionUserPayload
        {
            username = username,
            password = "mk1234",
            fullName = "Nguyễn Văn An",
            phone = "0901234567",
            roleLevel = "staff",
            branchIds = new[] { shop.Branch.branch_id },
            scopes = new[] { "orders", "tables" }
        });
        // Reusing the username fails with a 400, but as an HttpRequestException rather than the
        // plain Exception other refusals give.
        var duplicate = await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.CreatePermissionUserAsync(new PermissionUserPayload { username = username, password = "khac", roleLevel = "staff" }));
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);

        var listed = (await api.GetPermissionUsersAsync()).Single(u => u.username == username);
        Assert.Equal(("Nguyễn Văn An", "0901234567", "staff"), (listed.full_name, listed.phone, listed.role_level));
        Assert.Equal(new[] { shop.Branch.branch_id }, listed.branch_ids);
        Assert.Equal(new[] { "orders", "tables" }, listed.scopes);

        // No password in the edit keeps the old one.
        await api.UpdatePermissionUserAsync(listed.user_id, new PermissionUserPayload
        {
            username = username,
            fullName = "Nguyễn Văn Bình",
            roleLevel = "manager",
            branchIds = new[] { shop.Branch.branch_id, other.Branch.branch_id },
            scopes = new[] { "orders", "overview" }
        });
        Assert.Equal("manager", (await api.GetPermissionUsersAsync()).Single(u => u.user_id == listed.user_id).role_level);

        // The original password still logs in after the edit. The session shows the edited name,
        // role, scopes and both branches.
        var user = (await new ApiClient().LoginAsync(username, "mk1234"))!.user!;
        Assert.Equal(("Nguyễn Văn Bình", "manager"), (user.fullName, user.roleLevel));
        Assert.Equal(new[] { "orders", "overview" }, user.scopes);
        Assert.Equal(new[] { shop.Branch.branch_id, other.Branch.branch_id }, user.branchIds);
    }

    [Fact]
    public async Task ChangePassword_RefusesAWrongCurrentPassword_ThenTakesTheNewOne_AndLogoutEndsTheToken()
    {
        var admin = await fx.AdminAsync();
        var username = "nv" + Guid.NewGuid().ToString("N")[..6];
        // A fresh account gives this test its own password to change, so the admin's stays as it
        // was.
        await admin.CreatePermissionUserAsync(new PermissionUserPayload { username = username, password = "cu1234", roleLevel = "staff" });
        var api = new ApiClient();
        await api.LoginAsync(username, "cu1234");

        // A wrong current password is refused with the server's text and changes nothing.
        var wrong = await Assert.ThrowsAsync<Exception>(() => api.ChangePasswordAsync("sai", "moi5678"));
        Assert.Equal("Mật khẩu hiện tại không đúng", wrong.Message);
        await api.ChangePasswordAsync("cu1234", "moi5678");

        // Logout ends the token on the server. The same client's next call gets a 401, surfaced as
        // HttpRequestException.
        await api.LogoutAsync();
        var ended = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetBranchesAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, ended.StatusCode);
        // Afterwards only the new password logs in.
        await Assert.ThrowsAsync<Exception>(() => new ApiClient().LoginAsync(username, "cu1234"));
        Assert.NotNull((await new ApiClient().LoginAsync(username, "moi5678"))!.token);
    }

    [Fact]
    public async Task ServerErrors_ShowTheReasonsMessageFirst_ThenTheMessage_ThenTheStatusLine()
    {
        var api = await fx.AdminAsync();

        // The body also has a general "message"; the detail under reasons wins.
        var reasons = await Assert.ThrowsAsync<Exception>(() => api.GetOverviewAsync(null, "year"));
        // An unknown period gives the reasons message, which names the period.
        Assert.Equal("Khoảng thời gian không hợp lệ: year", reasons.Message);

        // int.MaxValue is far beyond any id these tests create. The lookup is refused with only a
        // message, which becomes the exception text.
        var message = await Assert.ThrowsAsync<Exception>(() => api.GetOrderDetailAsync(int.MaxValue));
        Assert.Equal("Không tìm thấy đơn hàng", message.Message);

        // Without a token the answer is a bare 401.
        var status = await Assert.ThrowsAsync<Exception>(() => new ApiClient().GetOrdersAsync(new OrderFilter()));
        // A 401 comes with no body, so the text falls back to the status code and its reason
        // phrase.
        Assert.Equal("401 Unauthorized", status.Message);
    }
}
