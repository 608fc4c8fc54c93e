/*
 * Wraps every backend call the app makes in one HTTP client whose base address, bearer token and
 * JSON options are shared by all methods. LoginAsync stores the returned token through SetToken,
 * and ClearToken drops it again, so later calls carry or lose authorization. Branch-scoped calls
 * build an HttpRequestMessage, attach the branch through AddBranchHeader and then send it.
 * Failures surface in one of two ways: EnsureSuccessWithApiMessageAsync throws the server's own
 * message, while EnsureSuccessStatusCode throws an HttpRequestException that carries only the
 * status code. Transfer proofs are uploaded as multipart files, and their bytes are read back
 * through a view URL that is built here.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AppWin.Models;
using System.Text.RegularExpressions;

namespace AppWin.Services;
public class ApiClient
{
    /// <summary>
    /// One client per ApiClient instance. Default headers set on it, such as the bearer token, go
    /// out on every request this instance sends.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// The base ends with a slash and the relative paths below have no leading slash, so
    /// "api/biz/tables" is appended under the base path. A path that starts with "/" would replace
    /// the base path instead.
    /// </summary>
    private const string BaseApi = "https://api.sample-vendor.example/gbill-sub/";
    /// <summary>
    /// Mirrors the Authorization header. It is set by SetToken and cleared by ClearToken, so
    /// GetToken reports whatever those two last stored.
    /// </summary>
    private string? _token;
    private const string FileViewBase = "https://files.sample-vendor.example/gbill/files/view/";
    /// <summary>
    /// Web defaults write camelCase property names and read property names case-insensitively.
    /// Every typed read and write below passes these options, so the converters added in the
    /// constructor apply to all of them.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);
    private const string AuthPrefix = "api/auth/";
    private const string BizPrefix = "api/biz/";

    public ApiClient()
    {
        _jsonOptions.Converters.Add(new VietnamDateTimeJsonConverter());
        _jsonOptions.Converters.Add(new NullableVietnamDateTimeJsonConverter());

        _http = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("APPWIN_API_URL") ?? BaseApi)
        };
    }

    /// <summary>
    /// Blank messages become a fixed default text. Otherwise the text is trimmed and a leading
    /// status prefix is cut off, matched case-insensitively: "HTTP Exception: 404 - Not found"
    /// becomes "Not found".
    /// </summary>
    private static string NormalizeApiErrorMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "Có lỗi xảy ra khi gọi API";
        return Regex.Replace(message.Trim(), @"^HTTP Exception:\s*\d+\s*-\s*", "", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns quietly on a 2xx status and throws otherwise. The message is chosen in this order:
    /// reasons.message, then message, then errorMessage, then "status reason". Only string-valued
    /// properties count.
    /// </summary>
    private async Task EnsureSuccessWithApiMessageAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // Built before the body is read, so it is ready whenever no usable message is found. For a
        // 400 response this is "400 Bad Request".
        var fallback = $"{(int)response.StatusCode} {response.ReasonPhrase}".Trim();
        var body = await response.Content.ReadAsStringAsync();
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                // The throws inside this try are plain Exception, so they pass through the
                // JsonException catch. Only a body that fails to parse, such as an HTML error
                // page, falls through to the status fallback.
                using var doc = JsonDocument.Parse(body);
                // Ưu tiên reasons.message
                if (doc.RootElement.TryGetProperty("reasons", out var reasonsElement)
                    && reasonsElement.ValueKind == JsonValueKind.Object
                    && reasonsElement.TryGetProperty("message", out var reasonMessageElement)
                    && reasonMessageElement.ValueKind == JsonValueKind.String)
                {
                    throw new Exception(NormalizeApiErrorMessage(reasonMessageElement.GetString()));
                }
                // Fallback: message hoặc errorMessage
                if (doc.RootElement.TryGetProperty("message", out var messageElement)
                    && messageElement.ValueKind == JsonValueKind.String)
                {
                    throw new Exception(NormalizeApiErrorMessage(messageElement.GetString()));
                }
                if (doc.RootElement.TryGetProperty("errorMessage", out var errorMessageElement)
                    && errorMessageElement.ValueKind == JsonValueKind.String)
                {
                    throw new Exception(NormalizeApiErrorMessage(errorMessageElement.GetString()));
                }
            }
            catch (JsonException) { }
        }
        // Reached when the body is empty, is not JSON, or has none of the three properties.
        // Example: a 500 with an empty body throws "500 Internal Server Error".
        throw new Exception(NormalizeApiErrorMessage(fallback));
    }

    /// <summary>
    /// The header is set on the shared client rather than on each request, so it applies to every
    /// call that follows until ClearToken runs.
    /// </summary>
    public void SetToken(string token)
    {
        _token = token;
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
    }

    public string? GetToken() => _token;

    /// <summary>
    /// Branch ids that are null, zero or negative add no header. Removing the header first means a
    /// repeated call replaces the value instead of stacking a second one. With branchId 3, the
    /// request carries x-branch-id: 3.
    /// </summary>
    private static void AddBranchHeader(HttpRequestMessage request, int? branchId)
    {
        if (!branchId.HasValue || branchId.Value <= 0)
            return;

        request.Headers.Remove("x-branch-id");
        request.Headers.TryAddWithoutValidation("x-branch-id", branchId.Value.ToString());
    }

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-2xx status. A JSON null body is turned
    /// into an empty list.
    /// </summary>
    public async Task<List<Branch>> GetBranchesAsync()
    {
        var result = await _http.GetFromJsonAsync<List<Branch>>("api/auth/branches", _jsonOptions);
        return result ?? new List<Branch>();
    }

    /// <summary>
    /// The branchId goes into the query whenever it has a value, zero included. No branch header is
    /// added here.
    /// </summary>
    public async Task<List<Table>> GetTablesAsync(int? branchId = null)
    {
        var url = branchId.HasValue
            ? $"{BizPrefix}tables?branchId={branchId}"
            : $"{BizPrefix}tables";

        var result = await _http.GetFromJsonAsync<List<Table>>(url, _jsonOptions);
        return result ?? new List<Table>();
    }

    /// <summary>
    /// The same path creates or updates the branch: a positive branch_id sends PUT, and anything
    /// else sends POST. Errors carry only the status code.
    /// </summary>
    public async Task SaveBranchAsync(Branch payload)
    {
        var body = new
        {
            branchId = payload.branch_id,
            name = payload.name,
            address = payload.address,
            description = payload.description
        };

        HttpResponseMessage response;
        if (payload.branch_id > 0)
        {
            response = await _http.PutAsJsonAsync("api/auth/branches", body, _jsonOptions);
        }
        else
        {
            response = await _http.PostAsJsonAsync("api/auth/branches", body, _jsonOptions);
        }

        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteBranchAsync(int branchId)
    {
        var response = await _http.DeleteAsync($"{AuthPrefix}branches/{branchId}");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The explicit branchId wins for the header, and payload.branch_id is used only when it is
    /// null. The body always carries payload.branch_id. The saved table is read from the response,
    /// which may be null.
    /// </summary>
    public async Task<Table?> SaveTableAsync(Table payload, int? branchId = null)
    {
        var body = new
        {
            tableId = payload.table_id,
            branchId = payload.branch_id,
            name = payload.name,
            seats = payload.seats,
            description = payload.description,
            status = payload.status
        };

        using var request = payload.table_id > 0
            ? new HttpRequestMessage(HttpMethod.Put, "api/biz/tables")
            : new HttpRequestMessage(HttpMethod.Post, "api/biz/tables");
        request.Content = JsonContent.Create(body, options: _jsonOptions);
        AddBranchHeader(request, branchId ?? payload.branch_id);

        var res = await _http.SendAsync(request);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<Table>(_jsonOptions);
    }
    /// <summary>
    /// Query parts are added only for a positive branch and a non-blank status, then joined with
    /// "&amp;". Example: branchId 2 and status "active" give
    /// "api/biz/categories?branchId=2&amp;status=active". With neither, no "?" is added.
    /// </summary>
    public async Task<List<Category>> GetCategoriesAsync(int? branchId = null, string? status = null)
    {
        var query = new List<string>();
        if (branchId.HasValue && branchId.Value > 0)
            query.Add($"branchId={branchId.Value}");
        if (!string.IsNullOrWhiteSpace(status))
            query.Add($"status={Uri.EscapeDataString(status)}");
        var url = $"api/biz/categories{(query.Count > 0 ? "?" + string.Join("&", query) : "")}";

        using var categoryRequest = new HttpRequestMessage(HttpMethod.Get, url);
        AddBranchHeader(categoryRequest, branchId);
        var response = await _http.SendAsync(categoryRequest);
        await EnsureSuccessWithApiMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<List<Category>>(_jsonOptions) ?? new List<Category>();
    }
    /// <summary>
    /// A failure here throws with only the status code, not the server message.
    /// </summary>
    public async Task DeleteTableAsync(int tableId, int? branchId = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"{BizPrefix}tables/{tableId}");
        AddBranchHeader(request, branchId);
        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    /// <summary>
    /// A positive category_id updates and any other value creates. A blank status is sent as
    /// "active".
    /// </summary>
    public async Task SaveCategoryAsync(Category payload, int? branchId = null)
    {
        var body = new
        {
            categoryId = payload.category_id,
            branchId = payload.branch_id,
            name = payload.name,
            description = payload.description,
            status = string.IsNullOrWhiteSpace(payload.status) ? "active" : payload.status
        };

        using var request = new HttpRequestMessage(
            payload.category_id > 0 ? HttpMethod.Put : HttpMethod.Post,
            "api/biz/categories")
        {
            Content = JsonContent.Create(body, options: _jsonOptions)
        };

        AddBranchHeader(request, branchId ?? payload.branch_id);
        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteCategoryAsync(int categoryId, int? branchId = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"{BizPrefix}categories/{categoryId}");
        AddBranchHeader(request, branchId);
        var response = await _http.SendAsync(request);
        await EnsureSuccessWithApiMessageAsync(response);
    }

    /// <summary>
    /// Unlike branchId, the categoryId is added whenever it has a value, so 0 is sent too. The
    /// search text is escaped, so "trà sữa" becomes "tr%C3%A0%20s%E1%BB%AFa".
    /// </summary>
    public async Task<List<Product>> GetProductsAsync(int? branchId = null, int? categoryId = null, string? search = null)
    {
        var query = new List<string>();
        if (branchId.HasValue && branchId.Value > 0)
            query.Add($"branchId={branchId.Value}");
        if (categoryId.HasValue)
            query.Add($"categoryId={categoryId}");
        if (!string.IsNullOrWhiteSpace(search))
            query.Add($"search={Uri.EscapeDataString(search)}");

        var url = $"api/biz/products{(query.Count > 0 ? "?" + string.Join("&", query) : "")}";
        using var productRequest = new HttpRequestMessage(HttpMethod.Get, url);
        AddBranchHeader(productRequest, branchId);
        var response = await _http.SendAsync(productRequest);
        await EnsureSuccessWithApiMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<List<Product>>(_jsonOptions) ?? new List<Product>();
    }

    /// <summary>
    /// The prices come in as separate arguments rather than from the product. The body carries no
    /// branch id, so the branch reaches the server only through the header.
    /// </summary>
    public async Task SaveProductAsync(Product payload, decimal salePrice, decimal costPrice, int? branchId = null)
    {
        var body = new
        {
            productId = payload.product_id,
            categoryId = payload.category_id,
            name = payload.name,
            salePrice = salePrice,
            costPrice = costPrice,
            stockQuantity = payload.stock_quantity,
            imageUrl = payload.image_url,
            description = payload.description,
            status = payload.status
        };

        using var request = new HttpRequestMessage(
            payload.product_id > 0 ? HttpMethod.Put : HttpMethod.Post,
            "api/biz/products")
        {
            Content = JsonContent.Create(body, options: _jsonOptions)
        };
        AddBranchHeader(request, branchId);
        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
    public async Task DeleteProductAsync(int productId, int? branchId = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"{BizPrefix}products/{productId}");
        AddBranchHeader(request, branchId);
        var response = await _http.SendAsync(request);
        await EnsureSuccessWithApiMessageAsync(response);
    }
    /// <summary>
    /// Each filter field is sent only when set. page and limit must also be positive, because the
    /// pattern "is &gt; 0" is false for null. Example: branchId 1, status "paid" and page 2 give
    /// "?branchId=1&amp;status=paid&amp;page=2".
    /// </summary>
    public async Task<OrderResponse> GetOrdersAsync(OrderFilter filter)
    {
        var query = new List<string>();

        if (filter.branchId != null)
            query.Add($"branchId={filter.branchId}");
        if (filter.tableId != null)
            query.Add($"tableId={filter.tableId}");
        if (!string.IsNullOrWhiteSpace(filter.startDate))
            query.Add($"startDate={Uri.EscapeDataString(filter.startDate)}");
        if (!string.IsNullOrWhiteSpace(filter.endDate))
            query.Add($"endDate={Uri.EscapeDataString(filter.endDate)}");
        if (!string.IsNullOrWhiteSpace(filter.status))
            query.Add($"status={Uri.EscapeDataString(filter.status)}");
        if (!string.IsNullOrWhiteSpace(filter.paymentMethod))
            query.Add($"paymentMethod={Uri.EscapeDataString(filter.paymentMethod)}");
        if (!string.IsNullOrWhiteSpace(filter.orderCode))
            query.Add($"orderCode={Uri.EscapeDataString(filter.orderCode)}");
        if (filter.page is > 0)
            query.Add($"page={filter.page}");
        if (filter.limit is > 0)
            query.Add($"limit={filter.limit}");

        var url = $"api/biz/orders{(query.Count > 0 ? "?" + string.Join("&", query) : "")}";

        using var orderRequest = new HttpRequestMessage(HttpMethod.Get, url);
        // The branch is sent both in the query and, when it is positive, as the header.
        AddBranchHeader(orderRequest, filter.branchId);
        var response = await _http.SendAsync(orderRequest);
        await EnsureSuccessWithApiMessageAsync(response);
        var result = await response.Content.ReadFromJsonAsync<OrderResponse>(_jsonOptions);
        // A null body becomes a response whose data list is empty, so callers can enumerate data
        // without a null check.
        return result ?? new OrderResponse { data = new List<Order>() };
    }

    /// <summary>
    /// A blank range is left out of the query entirely. A null body becomes an empty
    /// OverviewResponse.
    /// </summary>
    public async Task<OverviewResponse> GetOverviewAsync(int? branchId, string range)
    {
        var query = new List<string>();
        if (branchId.HasValue && branchId.Value > 0)
            query.Add($"branchId={branchId.Value}");
        if (!string.IsNullOrWhiteSpace(range))
            query.Add($"range={Uri.EscapeDataString(range)}");
        var url = $"api/biz/orders/overview/summary{(query.Count > 0 ? "?" + string.Join("&", query) : "")}";

        using var overviewRequest = new HttpRequestMessage(HttpMethod.Get, url);
        AddBranchHeader(overviewRequest, branchId);
        var response = await _http.SendAsync(overviewRequest);
        await EnsureSuccessWithApiMessageAsync(response);
        var result = await response.Content.ReadFromJsonAsync<OverviewResponse>(_jsonOptions);
        return result ?? new OverviewResponse();
    }

    /// <summary>
    /// The request object is serialized as it is, and the branch header is taken from its own
    /// BranchId.
    /// </summary>
    public async Task CreateOrderAsync(CreateOrderRequest payload)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/biz/orders")
        {
            Content = JsonContent.Create(payload, options: _jsonOptions)
        };
        AddBranchHeader(request, payload.BranchId);
        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Reuses the create request shape. The order id goes in the path and the verb is PUT.
    /// </summary>
    public async Task UpdateOrderAsync(int orderId, CreateOrderRequest payload)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Put, $"{BizPrefix}orders/{orderId}")
        {
            Content = JsonContent.Create(payload, options: _jsonOptions)
        };
        AddBranchHeader(request, payload.BranchId);
        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A null paymentMethod or transferProof is written as a JSON null, not left out, because the
    /// options keep default null handling.
    /// </summary>
    public async Task UpdateOrderStatusAsync(
        int orderId,
        string status,
        string? paymentMethod = null,
        OrderTransferProofPayload? transferProof = null,
        int? branchId = null)
    {
        var body = new
        {
            status,
            paymentMethod,
            transferProof
        };

        using var request = new HttpRequestMessage(
            HttpMethod.Put, $"{BizPrefix}orders/{orderId}/status")
        {
            Content = JsonContent.Create(body, options: _jsonOptions)
        };
        AddBranchHeader(request, branchId);
        var response = await _http.SendAsync(request);
        await EnsureSuccessWithApiMessageAsync(response);
    }

    /// <summary>
    /// File.OpenRead throws before any request is sent if the path cannot be opened. The stream
    /// stays open until the method ends, which is after the send has finished reading it.
    /// </summary>
    public async Task<OrderTransferProof?> UploadTransferProofAsync(
        string filePath,
        int? branchId = null)
    {
        using var form = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        using var fileContent = new StreamContent(stream);
        // The content type is guessed from the extension by GetMimeType, not from the file's
        // contents.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(filePath));
        // The server receives the file under the form field "file", with the file name but not the
        // directory.
        form.Add(fileContent, "file", Path.GetFileName(filePath));

        using var request = new HttpRequestMessage(
            HttpMethod.Post, $"{BizPrefix}files/transfer-proof")
        {
            Content = form
        };
        AddBranchHeader(request, branchId);
        var res = await _http.SendAsync(request);
        await EnsureSuccessWithApiMessageAsync(res);
        var item = await res.Content.ReadFromJsonAsync<OrderTransferProof>(_jsonOptions);
        // A null body becomes an empty OrderTransferProof, so the method returns null only if an
        // exception is thrown.
        return item ?? new OrderTransferProof();
    }

    /// <summary>
    /// Replaces the proof on an existing order. The body wraps the payload under the single key
    /// transferProof.
    /// </summary>
    public async Task UpdateOrderTransferProofAsync(
        int orderId,
        OrderTransferProofPayload transferProof,
        int? branchId = null)
    {
        var body = new { transferProof };

        using var request = new HttpRequestMessage(
            HttpMethod.Put, $"{BizPrefix}orders/{orderId}/transfer-proof")
        {
            Content = JsonContent.Create(body, options: _jsonOptions)
        };
        AddBranchHeader(request, branchId);
        var response = await _http.SendAsync(request);
        await EnsureSuccessWithApiMessageAsync(response);
    }

    public async Task DeleteOrderTransferProofAsync(int orderId, int? branchId = null)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Delete, $"{BizPrefix}orders/{orderId}/transfer-proof");
        AddBranchHeader(request, branchId);
        var response = await _http.SendAsync(request);
        await EnsureSuccessWithApiMessageAsync(response);
    }

    /// <summary>
    /// Returns an empty string for a blank name. Otherwise the name is trimmed and escaped: "proof
    /// 1.png" gets "proof%201.png" appended to the file view base.
    /// </summary>
    public string BuildTransferProofViewUrl(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;
        return (Environment.GetEnvironmentVariable("APPWIN_FILES_URL") ?? FileViewBase) + Uri.EscapeDataString(fileName.Trim());
    }

    /// <summary>
    /// A non-blank viewUrl is used as given, and only a blank one falls back to a URL built from
    /// fileName. If both are blank, or the status is not 2xx, the method returns null instead of
    /// throwing.
    /// </summary>
    public async Task<byte[]?> GetTransferProofBytesAsync(string? viewUrl, string? fileName = null)
    {
        var url = !string.IsNullOrWhiteSpace(viewUrl)
            ? viewUrl.Trim()
            : BuildTransferProofViewUrl(fileName);
        if (string.IsNullOrWhiteSpace(url)) return null;

        // An absolute URL here ignores the client's BaseAddress.
        using var response = await _http.GetAsync(url);
        if (!response.IsSuccessStatusCode) return null;

        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// The extension is lowercased, so ".PNG" maps to image/png. Any other extension, including
    /// ".jpg" or no extension at all, is sent as image/jpeg.
    /// </summary>
    private static string GetMimeType(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            _ => "image/jpeg"
        };
    }

    /// <summary>
    /// Returns null if the server answers 2xx with a JSON null body.
    /// </summary>
    public async Task<Order?> GetOrderDetailAsync(int orderId, int? branchId = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{BizPrefix}orders/{orderId}");
        AddBranchHeader(request, branchId);
        var response = await _http.SendAsync(request);
        await EnsureSuccessWithApiMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<Order>(_jsonOptions);
    }
    /// <summary>
    /// Needs no token beforehand. A rejected login throws the server's message, and a token is
    /// stored only when the result holds a non-blank one.
    /// </summary>
    public async Task<AppWin.Models.LoginResult?> LoginAsync(string username, string password)
    {
        var payload = new
        {
            username,
            password
        };

        var response = await _http.PostAsJsonAsync(
            "api/auth/login",
            payload,
            _jsonOptions);
        await EnsureSuccessWithApiMessageAsync(response);
        var result = await response.Content.ReadFromJsonAsync<AppWin.Models.LoginResult>(_jsonOptions);
        if (!string.IsNullOrWhiteSpace(result?.token))
            SetToken(result.token!);
        return result;
    }

    /// <summary>
    /// Values in an object dictionary arrive as JsonElement. Interpolation turns a JSON string into
    /// its plain text, while other kinds come out as raw JSON text. A missing or null "html" key
    /// gives an empty string.
    /// </summary>
    public async Task<string> GetLoginMobileContentAsync()
    {
        var payload = await _http.GetFromJsonAsync<Dictionary<string, object?>>(
            "api/auth/permissions/login-mobile-content",
            _jsonOptions);
        if (payload is null || !payload.TryGetValue("html", out var html) || html is null)
            return string.Empty;

        return $"{html}".Trim();
    }

    /// <summary>
    /// Posts with no body. The token kept in this client is left in place; ClearToken removes it.
    /// </summary>
    public async Task LogoutAsync()
    {
        var response = await _http.PostAsync("api/auth/permissions/logout", null);
        response.EnsureSuccessStatusCode();
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        var body = new
        {
            currentPassword,
            newPassword
        };
        var response = await _http.PostAsJsonAsync("api/auth/permissions/change-password", body, _jsonOptions);
        await EnsureSuccessWithApiMessageAsync(response);
    }

    /// <summary>
    /// After this call, requests go out with no Authorization header until SetToken or LoginAsync
    /// sets one again.
    /// </summary>
    public void ClearToken()
    {
        _token = null;
        _http.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>
    /// Throws HttpRequestException on a non-2xx status. A JSON null body becomes an empty list.
    /// </summary>
    public async Task<List<PermissionRole>> GetPermissionRolesAsync()
    {
        var result = await _http.GetFromJsonAsync<List<PermissionRole>>(
            "api/auth/permissions/roles",
            _jsonOptions);
        return result ?? new List<PermissionRole>();
    }

    public async Task<List<PermissionUser>> GetPermissionUsersAsync()
    {
        var result = await _http.GetFromJsonAsync<List<PermissionUser>>(
            "api/auth/permissions/users",
            _jsonOptions);
        return result ?? new List<PermissionUser>();
    }

    /// <summary>
    /// Create and update share PermissionUserPayload. Create posts to the collection, and failures
    /// report only the status code.
    /// </summary>
    public async Task CreatePermissionUserAsync(PermissionUserPayload payload)
    {
        var response = await _http.PostAsJsonAsync(
            "api/auth/permissions/users",
            payload,
            _jsonOptions);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Update puts the same payload to the path that carries the user id.
    /// </summary>
    public async Task UpdatePermissionUserAsync(int userId, PermissionUserPayload payload)
    {
        var response = await _http.PutAsJsonAsync(
            $"{AuthPrefix}permissions/users/{userId}",
            payload,
            _jsonOptions);
        response.EnsureSuccessStatusCode();
    }
}
