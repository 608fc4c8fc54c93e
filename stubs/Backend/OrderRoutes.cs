/*
 * Stand-in for the app's REST backend, which cannot be had here: orders, the overview and transfer
 * proofs under api/biz, and the proof files under files/view. Order lines are priced from the
 * products at each save (a gift line costs 0) and the total takes off the discount percent. Only
 * an active order can be edited, paid or canceled. Every change is added to the order's log. The
 * overview counts paid orders by their created_at in Vietnam days.
 */
using System.Globalization;
using static Backend.StandInBackend;

namespace Backend;

public static class OrderRoutes
{
    private const int TakeawayTableId = -1;
    private static readonly Dictionary<string, string> PaymentMethods = new()
    {
        ["cash"] = "Tiền mặt",
        ["bank_transfer"] = "Chuyển khoản",
        ["card"] = "Thẻ",
        ["other"] = "Khác"
    };

    private record ItemBody(int ProductId, int Quantity, string? Note, bool IsGift);
    private record OrderBody(int BranchId, int TableId, decimal DiscountPercent, List<ItemBody>? Items);
    private record ProofBody(string? FileId, string? FileName, string? UploadedAt);
    private record StatusBody(string? Status, string? PaymentMethod, ProofBody? TransferProof);
    private record ProofChangeBody(ProofBody? TransferProof);

    public static void Map(WebApplication app, Store db)
    {
        app.MapGet("/api/biz/orders", (int? branchId, int? tableId, string? startDate, string? endDate, string? status,
            string? paymentMethod, string? orderCode, int? page, int? limit) =>
        {
            DateTime start = DateTime.MinValue, end = DateTime.MaxValue;
            if (!string.IsNullOrWhiteSpace(startDate) && !TryParseUtc(startDate, out start))
                return Invalid($"Ngày bắt đầu không hợp lệ: {startDate}");
            if (!string.IsNullOrWhiteSpace(endDate) && !TryParseUtc(endDate, out end))
                return Invalid($"Ngày kết thúc không hợp lệ: {endDate}");
            var code = orderCode?.Trim().TrimStart('#');

            lock (db)
            {
                var found = db.Orders
                    .Where(o => branchId is not > 0 || o.branch_id == branchId)
                    .Where(o => tableId is null or 0 || o.table_id == tableId)
                    .Where(o => o.created_at >= start && o.created_at <= end)
                    .Where(o => string.IsNullOrWhiteSpace(status) || string.Equals(o.status, status, StringComparison.OrdinalIgnoreCase))
                    .Where(o => string.IsNullOrWhiteSpace(paymentMethod)
                                || string.Equals(o.payment_method, paymentMethod, StringComparison.OrdinalIgnoreCase))
                    .Where(o => string.IsNullOrWhiteSpace(code) || o.order_id.ToString(CultureInfo.InvariantCulture) == code)
                    .OrderByDescending(o => o.created_at)
                    .ThenByDescending(o => o.order_id)
                    .ToList();
                var shown = limit is > 0 ? found.Skip(((page is > 0 ? page.Value : 1) - 1) * limit.Value).Take(limit.Value) : found;
                return Results.Ok(new
                {
                    data = shown.Select(o => View(db, o)).ToList(),
                    total = found.Count,
                    summary = new
                    {
                        orderCount = found.Count,
                        activeCount = found.Count(o => o.status == "active"),
                        paidCount = found.Count(o => o.status == "paid"),
                        canceledCount = found.Count(o => o.status == "canceled")
                    }
                });
            }
        });

        app.MapGet("/api/biz/orders/{id:int}", (int id) =>
        {
            lock (db)
            {
                var order = db.Orders.FirstOrDefault(o => o.order_id == id);
                return order is null ? NotFound() : Results.Ok(View(db, order));
            }
        });

        app.MapPost("/api/biz/orders", (HttpContext context, OrderBody body) =>
        {
            lock (db)
            {
                var order = new OrderRow { created_at = DateTime.UtcNow };
                var error = Fill(db, order, body);
                if (error is not null)
                    return error;
                order.order_id = db.NextId();
                db.Orders.Add(order);
                Log(context, order, "Tạo đơn");
                return Results.Ok(View(db, order));
            }
        });

        app.MapPut("/api/biz/orders/{id:int}", (HttpContext context, int id, OrderBody body) =>
        {
            lock (db)
            {
                var order = db.Orders.FirstOrDefault(o => o.order_id == id);
                if (order is null)
                    return NotFound();
                if (order.status != "active")
                    return Refuse("Chỉ sửa được đơn hàng đang phục vụ");
                var error = Fill(db, order, body);
                if (error is not null)
                    return error;
                Log(context, order, "Cập nhật đơn");
                return Results.Ok(View(db, order));
            }
        });

        app.MapPut("/api/biz/orders/{id:int}/status", (HttpContext context, int id, StatusBody body) =>
        {
            var status = body.Status?.Trim().ToLowerInvariant();
            if (status is not ("paid" or "canceled"))
                return Invalid($"Trạng thái không hợp lệ: {body.Status}");
            var method = body.PaymentMethod?.Trim().ToLowerInvariant();
            if (status == "paid" && (method is null || !PaymentMethods.ContainsKey(method)))
                return Invalid($"Phương thức thanh toán không hợp lệ: {body.PaymentMethod}");

            lock (db)
            {
                var order = db.Orders.FirstOrDefault(o => o.order_id == id);
                if (order is null)
                    return NotFound();
                if (order.status != "active")
                    return Refuse("Đơn hàng đã kết thúc, không thể thanh toán hoặc hủy");
                StoredFile? proof = null;
                if (!string.IsNullOrWhiteSpace(body.TransferProof?.FileId))
                {
                    proof = db.Files.FirstOrDefault(f => f.file_id == body.TransferProof.FileId);
                    if (proof is null)
                        return Refuse("Không tìm thấy ảnh chuyển khoản");
                }

                order.status = status;
                if (status == "paid")
                {
                    order.payment_method = method;
                    order.transfer_proof = proof;
                }
                Log(context, order, status == "paid" ? $"Thanh toán ({PaymentMethods[method!]})" : "Hủy đơn");
                return Results.Ok(View(db, order));
            }
        });

        app.MapPut("/api/biz/orders/{id:int}/transfer-proof", (HttpContext context, int id, ProofChangeBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.TransferProof?.FileId))
                return Invalid("Thiếu mã tệp ảnh chuyển khoản");
            lock (db)
            {
                var order = db.Orders.FirstOrDefault(o => o.order_id == id);
                if (order is null)
                    return NotFound();
                if (order.status != "paid")
                    return Refuse("Chỉ đơn đã thanh toán mới có ảnh chuyển khoản");
                var proof = db.Files.FirstOrDefault(f => f.file_id == body.TransferProof.FileId);
                if (proof is null)
                    return Refuse("Không tìm thấy ảnh chuyển khoản");
                order.payment_method = "bank_transfer";
                order.transfer_proof = proof;
                Log(context, order, "Cập nhật ảnh chuyển khoản");
                return Results.Ok(View(db, order));
            }
        });

        app.MapDelete("/api/biz/orders/{id:int}/transfer-proof", (HttpContext context, int id) =>
        {
            lock (db)
            {
                var order = db.Orders.FirstOrDefault(o => o.order_id == id);
                if (order is null)
                    return NotFound();
                if (order.status != "paid")
                    return Refuse("Chỉ đơn đã thanh toán mới có ảnh chuyển khoản");
                order.transfer_proof = null;
                Log(context, order, "Xóa ảnh chuyển khoản");
                return Results.Ok(View(db, order));
            }
        });

        app.MapGet("/api/biz/orders/overview/summary", (int? branchId, string? range) =>
        {
            var today = (DateTime.UtcNow + VietnamOffset).Date;
            range = string.IsNullOrWhiteSpace(range) ? "today" : range.Trim().ToLowerInvariant();
            var (first, days) = range switch
            {
                "today" => (today, 1),
                "week" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), 7),
                "month" => (today.AddDays(1 - today.Day), DateTime.DaysInMonth(today.Year, today.Month)),
                _ => (DateTime.MinValue, 0)
            };
            if (days == 0)
                return Invalid($"Khoảng thời gian không hợp lệ: {range}");

            // Today has one bar an hour ("09h"), week and month one a day ("15/06").
            var labels = range == "today"
                ? Enumerable.Range(0, 24).Select(h => $"{h:00}h").ToList()
                : Enumerable.Range(0, days).Select(d => first.AddDays(d).ToString("dd/MM", CultureInfo.InvariantCulture)).ToList();
            var revenue = new decimal[labels.Count];
            var orders = new int[labels.Count];
            lock (db)
            {
                foreach (var order in db.Orders.Where(o => o.status == "paid" && (branchId is not > 0 || o.branch_id == branchId)))
                {
                    var local = order.created_at + VietnamOffset;
                    if (local < first || local >= first.AddDays(days))
                        continue;
                    var bar = range == "today" ? local.Hour : (local.Date - first).Days;
                    revenue[bar] += order.total_amount;
                    orders[bar]++;
                }
            }

            return Results.Ok(new
            {
                summary = new { revenue = revenue.Sum(), orderCount = orders.Sum() },
                chart = new { labels, revenue, orders }
            });
        });

        app.MapPost("/api/biz/files/transfer-proof", async (HttpRequest request) =>
        {
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (file is null || file.Length == 0)
                return Invalid("Chưa có tệp ảnh chuyển khoản trong trường file");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);

            var id = Guid.NewGuid().ToString("N")[..16];
            var name = id + Path.GetExtension(file.FileName).ToLowerInvariant();
            var stored = new StoredFile
            {
                file_id = id,
                file_name = name,
                view_url = $"{request.Scheme}://{request.Host}/files/view/{Uri.EscapeDataString(name)}",
                uploaded_at = DateTime.UtcNow,
                Bytes = bytes.ToArray(),
                ContentType = string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType
            };
            lock (db)
                db.Files.Add(stored);
            return Results.Ok(stored);
        });

        app.MapGet("/files/view/{name}", (string name) =>
        {
            lock (db)
            {
                var file = db.Files.FirstOrDefault(f => f.file_name == name);
                return file is null
                    ? Refuse("Không tìm thấy tệp", StatusCodes.Status404NotFound)
                    : Results.File(file.Bytes, file.ContentType);
            }
        });
    }

    private static IResult NotFound() => Refuse("Không tìm thấy đơn hàng", StatusCodes.Status404NotFound);

    /// <summary>
    /// Checks the body, then sets the order's branch, table, discount, lines and total. The lines
    /// take each product's current name, category and sale price. Returns the refusal, or null.
    /// </summary>
    private static IResult? Fill(Store db, OrderRow order, OrderBody body)
    {
        if (!db.Branches.Any(b => b.branch_id == body.BranchId))
            return Refuse("Không tìm thấy chi nhánh");
        if (body.TableId != TakeawayTableId && !db.Tables.Any(t => t.table_id == body.TableId && t.branch_id == body.BranchId))
            return Refuse("Bàn không thuộc chi nhánh này");
        if (body.DiscountPercent is < 0 or > 100)
            return Invalid("Chiết khấu phải từ 0 đến 100%");
        if (body.Items is null || body.Items.Count == 0)
            return Invalid("Đơn hàng chưa có hàng hóa");

        var lines = new List<OrderItemRow>();
        foreach (var item in body.Items)
        {
            var product = db.Products.FirstOrDefault(p => p.product_id == item.ProductId && p.branch_id == body.BranchId);
            if (product is null)
                return Refuse($"Không tìm thấy hàng hóa {item.ProductId} ở chi nhánh này");
            if (item.Quantity <= 0)
                return Invalid($"Số lượng của {product.name} phải lớn hơn 0");
            lines.Add(new OrderItemRow
            {
                product_id = product.product_id,
                product_name = product.name,
                category_name = db.Categories.FirstOrDefault(c => c.category_id == product.category_id)?.name,
                unit_price = product.sale_price,
                quantity = item.Quantity,
                line_total = item.IsGift ? 0 : product.sale_price * item.Quantity,
                note = string.IsNullOrWhiteSpace(item.Note) ? null : item.Note.Trim(),
                is_gift = item.IsGift
            });
        }

        var subtotal = lines.Sum(l => l.line_total);
        order.branch_id = body.BranchId;
        order.table_id = body.TableId;
        order.discount_percent = body.DiscountPercent;
        order.items = lines;
        order.total_amount = Math.Round(subtotal * (100 - body.DiscountPercent) / 100, 0, MidpointRounding.AwayFromZero);
        return null;
    }

    /// <summary>Adds a log entry by the signed-in user; every change after creation also stamps updated_at.</summary>
    private static void Log(HttpContext context, OrderRow order, string action)
    {
        var user = CurrentUser(context);
        var now = DateTime.UtcNow;
        if (order.log_action.Count > 0)
            order.updated_at = now;
        order.log_action.Add(new OrderLogRow { action = action, created_by = user.full_name ?? user.username, created_at = now });
    }

    /// <summary>The order as the app reads it, with names, snapshot and a copy of the log.</summary>
    private static object View(Store db, OrderRow o) => new
    {
        o.order_id,
        o.branch_id,
        branch_name = db.Branches.FirstOrDefault(b => b.branch_id == o.branch_id)?.name,
        o.table_id,
        table_name = o.table_id == TakeawayTableId ? "Mua về" : db.Tables.FirstOrDefault(t => t.table_id == o.table_id)?.name,
        o.status,
        o.discount_percent,
        o.total_amount,
        o.created_at,
        o.updated_at,
        o.items,
        snapshot = new { o.status, o.payment_method, o.transfer_proof, o.items },
        log_action = o.log_action.ToList()
    };
}
