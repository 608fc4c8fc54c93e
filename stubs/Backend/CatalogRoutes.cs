/*
 * Stand-in for the app's REST backend, which cannot be had here: tables, categories and products
 * under api/biz. Lists take the query filters ApiClient sends (branchId, status, categoryId,
 * search; a missing or non-positive id means all). A saved row's branch comes from the body, else
 * from the x-branch-id header; a product's from its category, else from the header. A category
 * that still has products cannot be deleted.
 */
using static Backend.StandInBackend;

namespace Backend;

public static class CatalogRoutes
{
    private record TableBody(int TableId, int BranchId, string? Name, int Seats, string? Description, string? Status);
    private record CategoryBody(int CategoryId, int BranchId, string? Name, string? Description, string? Status);
    private record ProductBody(int ProductId, int CategoryId, string? Name, decimal SalePrice, decimal CostPrice,
        int StockQuantity, string? ImageUrl, string? Description, string? Status);

    public static void Map(WebApplication app, Store db)
    {
        app.MapGet("/api/biz/tables", (int? branchId) =>
        {
            lock (db)
                return Results.Ok(db.Tables.Where(t => branchId is not > 0 || t.branch_id == branchId).ToList());
        });

        app.MapPost("/api/biz/tables", (HttpRequest request, TableBody body) => SaveTable(db, request, body));
        app.MapPut("/api/biz/tables", (HttpRequest request, TableBody body) => SaveTable(db, request, body));

        app.MapDelete("/api/biz/tables/{id:int}", (int id) =>
        {
            lock (db)
                return db.Tables.RemoveAll(t => t.table_id == id) > 0
                    ? Results.Ok(new { message = "Đã xóa bàn" })
                    : Refuse("Không tìm thấy bàn", StatusCodes.Status404NotFound);
        });

        app.MapGet("/api/biz/categories", (int? branchId, string? status) =>
        {
            lock (db)
                return Results.Ok(db.Categories
                    .Where(c => branchId is not > 0 || c.branch_id == branchId)
                    .Where(c => string.IsNullOrWhiteSpace(status) || string.Equals(c.status, status, StringComparison.OrdinalIgnoreCase))
                    .ToList());
        });

        app.MapPost("/api/biz/categories", (HttpRequest request, CategoryBody body) => SaveCategory(db, request, body));
        app.MapPut("/api/biz/categories", (HttpRequest request, CategoryBody body) => SaveCategory(db, request, body));

        app.MapDelete("/api/biz/categories/{id:int}", (int id) =>
        {
            lock (db)
            {
                if (db.Products.Any(p => p.category_id == id))
                    return Refuse("Không thể xóa danh mục đang có hàng hóa");
                return db.Categories.RemoveAll(c => c.category_id == id) > 0
                    ? Results.Ok(new { message = "Đã xóa danh mục" })
                    : Refuse("Không tìm thấy danh mục", StatusCodes.Status404NotFound);
            }
        });

        app.MapGet("/api/biz/products", (int? branchId, int? categoryId, string? search) =>
        {
            lock (db)
                return Results.Ok(db.Products
                    .Where(p => branchId is not > 0 || p.branch_id == branchId)
                    .Where(p => categoryId is not > 0 || p.category_id == categoryId)
                    .Where(p => string.IsNullOrWhiteSpace(search)
                                || (p.name ?? string.Empty).Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList());
        });

        app.MapPost("/api/biz/products", (HttpRequest request, ProductBody body) => SaveProduct(db, request, body));
        app.MapPut("/api/biz/products", (HttpRequest request, ProductBody body) => SaveProduct(db, request, body));

        app.MapDelete("/api/biz/products/{id:int}", (int id) =>
        {
            lock (db)
                return db.Products.RemoveAll(p => p.product_id == id) > 0
                    ? Results.Ok(new { message = "Đã xóa hàng hóa" })
                    : Refuse("Không tìm thấy hàng hóa", StatusCodes.Status404NotFound);
        });
    }

    /// <summary>A positive tableId updates that table; otherwise a new one is created.</summary>
    private static IResult SaveTable(Store db, HttpRequest request, TableBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Name))
            return Invalid("Tên bàn không được trống");
        var branchId = body.BranchId > 0 ? body.BranchId : HeaderBranchId(request);
        lock (db)
        {
            if (!db.Branches.Any(b => b.branch_id == branchId))
                return Refuse("Không tìm thấy chi nhánh");
            var table = body.TableId > 0 ? db.Tables.FirstOrDefault(t => t.table_id == body.TableId) : new TableRow();
            if (table is null)
                return Refuse("Không tìm thấy bàn", StatusCodes.Status404NotFound);
            if (table.table_id == 0)
            {
                table.table_id = db.NextId();
                table.code = $"B{table.table_id:D3}";
                db.Tables.Add(table);
            }
            table.branch_id = branchId;
            table.name = body.Name.Trim();
            table.seats = body.Seats;
            table.description = body.Description;
            table.status = Blank(body.Status, "active");
            return Results.Ok(table);
        }
    }

    private static IResult SaveCategory(Store db, HttpRequest request, CategoryBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Name))
            return Invalid("Tên danh mục không được trống");
        var branchId = body.BranchId > 0 ? body.BranchId : HeaderBranchId(request);
        lock (db)
        {
            if (!db.Branches.Any(b => b.branch_id == branchId))
                return Refuse("Không tìm thấy chi nhánh");
            var category = body.CategoryId > 0 ? db.Categories.FirstOrDefault(c => c.category_id == body.CategoryId) : new CategoryRow();
            if (category is null)
                return Refuse("Không tìm thấy danh mục", StatusCodes.Status404NotFound);
            if (category.category_id == 0)
            {
                category.category_id = db.NextId();
                db.Categories.Add(category);
            }
            category.branch_id = branchId;
            category.name = body.Name.Trim();
            category.description = body.Description;
            category.status = Blank(body.Status, "active");
            return Results.Ok(category);
        }
    }

    private static IResult SaveProduct(Store db, HttpRequest request, ProductBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Name))
            return Invalid("Tên hàng hóa không được trống");
        if (body.SalePrice < 0 || body.CostPrice < 0)
            return Invalid("Giá không được âm");
        lock (db)
        {
            var category = db.Categories.FirstOrDefault(c => c.category_id == body.CategoryId);
            if (body.CategoryId > 0 && category is null)
                return Refuse("Không tìm thấy danh mục");
            var branchId = category?.branch_id ?? HeaderBranchId(request);
            if (!db.Branches.Any(b => b.branch_id == branchId))
                return Refuse("Không tìm thấy chi nhánh");
            var product = body.ProductId > 0 ? db.Products.FirstOrDefault(p => p.product_id == body.ProductId) : new ProductRow();
            if (product is null)
                return Refuse("Không tìm thấy hàng hóa", StatusCodes.Status404NotFound);
            if (product.product_id == 0)
            {
                product.product_id = db.NextId();
                db.Products.Add(product);
            }
            product.category_id = category?.category_id ?? 0;
            product.branch_id = branchId;
            product.name = body.Name.Trim();
            product.sale_price = body.SalePrice;
            product.cost_price = body.CostPrice;
            product.stock_quantity = body.StockQuantity;
            product.image_url = body.ImageUrl;
            product.description = body.Description;
            product.status = Blank(body.Status, "active");
            return Results.Ok(product);
        }
    }
}
