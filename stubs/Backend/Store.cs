/*
 * Stand-in for the app's REST backend, which cannot be had here: the in-memory data. Rows carry
 * the snake_case names the app reads, so most of them are written out as they are. One id sequence
 * serves every kind of row. Callers hold the store's lock while they read or change it. It starts
 * with three roles and one admin account (admin / admin123) and nothing else.
 */
using System.Text.Json.Serialization;

namespace Backend;

public sealed class Store
{
    public static readonly string[] AllScopes =
        { "overview", "tables", "categories", "products", "orders", "reports", "permissions", "settings" };

    public List<BranchRow> Branches { get; } = new();
    public List<TableRow> Tables { get; } = new();
    public List<CategoryRow> Categories { get; } = new();
    public List<ProductRow> Products { get; } = new();
    public List<OrderRow> Orders { get; } = new();
    public List<RoleRow> Roles { get; } = new();
    public List<UserRow> Users { get; } = new();
    public List<StoredFile> Files { get; } = new();
    /// <summary>Bearer token to user id; logout removes the token.</summary>
    public Dictionary<string, int> Tokens { get; } = new();

    private int lastId;

    public Store()
    {
        Roles.Add(new RoleRow { role_id = NextId(), name = "admin", description = "Quản trị viên" });
        Roles.Add(new RoleRow { role_id = NextId(), name = "manager", description = "Quản lý" });
        Roles.Add(new RoleRow { role_id = NextId(), name = "staff", description = "Nhân viên" });
        Users.Add(new UserRow
        {
            user_id = NextId(),
            username = "admin",
            Password = "admin123",
            full_name = "Quản trị viên",
            role_level = "admin",
            scopes = AllScopes,
            branch_ids = Array.Empty<int>()
        });
    }

    public int NextId() => ++lastId;
}

public sealed class BranchRow
{
    public int branch_id { get; set; }
    public string? code { get; set; }
    public string? name { get; set; }
    public string? address { get; set; }
    public string? description { get; set; }
}

public sealed class TableRow
{
    public int table_id { get; set; }
    public int branch_id { get; set; }
    public string? code { get; set; }
    public string? name { get; set; }
    public int seats { get; set; }
    public string? description { get; set; }
    public string? status { get; set; }
}

public sealed class CategoryRow
{
    public int category_id { get; set; }
    public int branch_id { get; set; }
    public string? name { get; set; }
    public string? description { get; set; }
    public string? status { get; set; }
}

public sealed class ProductRow
{
    public int product_id { get; set; }
    public int category_id { get; set; }
    public int branch_id { get; set; }
    public string? name { get; set; }
    public decimal sale_price { get; set; }
    public decimal cost_price { get; set; }
    public int stock_quantity { get; set; }
    public string? image_url { get; set; }
    public string? description { get; set; }
    public string? status { get; set; }
}

public sealed class RoleRow
{
    public int role_id { get; set; }
    public string? name { get; set; }
    public string? description { get; set; }
}

public sealed class UserRow
{
    public int user_id { get; set; }
    public string? username { get; set; }
    [JsonIgnore] public string? Password { get; set; }
    public string? full_name { get; set; }
    public string? phone { get; set; }
    public string? email { get; set; }
    public string? role_level { get; set; }
    public int[] branch_ids { get; set; } = Array.Empty<int>();
    public string[] scopes { get; set; } = Array.Empty<string>();
}

/// <summary>An uploaded transfer proof; written out as the app's OrderTransferProof.</summary>
public sealed class StoredFile
{
    public string? file_id { get; set; }
    public string? file_name { get; set; }
    public string? view_url { get; set; }
    public DateTime uploaded_at { get; set; }
    [JsonIgnore] public byte[] Bytes { get; set; } = Array.Empty<byte>();
    [JsonIgnore] public string ContentType { get; set; } = "application/octet-stream";
}

public sealed class OrderRow
{
    public int order_id { get; set; }
    public int branch_id { get; set; }
    /// <summary>-1 is a takeaway order ("Mua về").</summary>
    public int table_id { get; set; }
    public string status { get; set; } = "active";
    public decimal discount_percent { get; set; }
    public decimal total_amount { get; set; }
    public DateTime created_at { get; set; }
    public DateTime? updated_at { get; set; }
    public List<OrderItemRow> items { get; set; } = new();
    public string? payment_method { get; set; }
    public StoredFile? transfer_proof { get; set; }
    public List<OrderLogRow> log_action { get; } = new();
}

public sealed class OrderItemRow
{
    public int product_id { get; set; }
    public string? product_name { get; set; }
    public string? category_name { get; set; }
    public decimal unit_price { get; set; }
    public int quantity { get; set; }
    public decimal line_total { get; set; }
    public string? note { get; set; }
    public bool is_gift { get; set; }
}

public sealed class OrderLogRow
{
    public string? action { get; set; }
    public string? created_by { get; set; }
    public DateTime created_at { get; set; }
}
