/*
 * Hosts the backend stand-in in the test process on a free 127.0.0.1 port and points ApiClient at
 * it through APPWIN_API_URL (and APPWIN_FILES_URL for proof files) before any ApiClient is made.
 * The tests of the "backend" collection share one server, so each one makes its own branch and
 * reads only its own rows.
 */
using AppWin.Models;
using AppWin.Services;
using Backend;
using Microsoft.AspNetCore.Builder;

namespace AppWin.Tests;

public sealed class BackendFixture : IAsyncLifetime
{
    public const string AdminUser = "admin";
    public const string AdminPassword = "admin123";

    private WebApplication? app;
    private readonly string? previousApiUrl = Environment.GetEnvironmentVariable("APPWIN_API_URL");
    private readonly string? previousFilesUrl = Environment.GetEnvironmentVariable("APPWIN_FILES_URL");

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        app = StandInBackend.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        await app.StartAsync();
        BaseUrl = app.Urls.Single().TrimEnd('/') + "/";
        Environment.SetEnvironmentVariable("APPWIN_API_URL", BaseUrl);
        Environment.SetEnvironmentVariable("APPWIN_FILES_URL", BaseUrl + "files/view/");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("APPWIN_API_URL", previousApiUrl);
        Environment.SetEnvironmentVariable("APPWIN_FILES_URL", previousFilesUrl);
        if (app is not null)
            await app.DisposeAsync();
    }

    /// <summary>A client signed in as the seeded admin.</summary>
    public async Task<ApiClient> AdminAsync()
    {
        var api = new ApiClient();
        await api.LoginAsync(AdminUser, AdminPassword);
        return api;
    }

    /// <summary>
    /// A fresh branch with one active table, one category and the given products; SaveBranchAsync
    /// and the other saves return nothing, so the new rows are found again by their unique names.
    /// </summary>
    public static async Task<Shop> NewShopAsync(ApiClient api, params (string Name, decimal Price)[] products)
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        await api.SaveBranchAsync(new Branch { name = "Chi nhánh " + tag, address = "12 Lê Lợi, Q1" });
        var branch = (await api.GetBranchesAsync()).Single(b => b.name == "Chi nhánh " + tag);
        var table = (await api.SaveTableAsync(new Table { branch_id = branch.branch_id, name = "Bàn 1", seats = 4, status = "active" }))!;
        await api.SaveCategoryAsync(new Category { branch_id = branch.branch_id, name = "Đồ uống" });
        var category = (await api.GetCategoriesAsync(branch.branch_id)).Single();
        foreach (var (name, price) in products)
            await api.SaveProductAsync(new Product { category_id = category.category_id, name = name, status = "active" }, price, price / 2);
        var saved = await api.GetProductsAsync(branch.branch_id);
        return new Shop(branch, table, category, products.Select(p => saved.Single(s => s.name == p.Name)).ToArray());
    }

    /// <summary>Creates an order and returns it as the list gives it back (the newest of the branch).</summary>
    public static async Task<Order> NewOrderAsync(ApiClient api, Shop shop, int tableId, int discount, params CreateOrderItemRequest[] items)
    {
        await api.CreateOrderAsync(new CreateOrderRequest
        {
            BranchId = shop.Branch.branch_id,
            TableId = tableId,
            DiscountPercent = discount,
            Items = items.ToList()
        });
        var list = await api.GetOrdersAsync(new OrderFilter { branchId = shop.Branch.branch_id, tableId = 0, page = 1, limit = 1 });
        return list.data!.Single();
    }
}

public record Shop(Branch Branch, Table Table, Category Category, Product[] Products);

[CollectionDefinition("backend")]
public class BackendCollection : ICollectionFixture<BackendFixture>
{
}
