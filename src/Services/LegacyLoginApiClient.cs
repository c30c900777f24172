/*
 * Account-side commands of the legacy protocol: user rights and point records, logout, feedback,
 * products, coupons, WeChat/Alipay unified orders and the order list. Every call goes through
 * AiComicDramaApiClient.SendLegacyAsync, so it speaks the same DES envelope as the content calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteVel.Services;

/// <summary>
/// Each method sends one legacy command as a numeric code plus a command name. The parameter
/// dictionary keys are lowercase, such as "pagesize", "productid" and "couponid". Commands that
/// take no input send an empty dictionary.
/// </summary>
public static class LegacyLoginApiClient
{
    public sealed class UserRightsInfo
    {
        public string UserId { get; set; } = string.Empty;

        [JsonPropertyName("vipstatus")]
        public JsonElement VipStatusValue { get; set; }

        [JsonPropertyName("vipendtime")]
        public string VipEndTime { get; set; } = string.Empty;

        [JsonPropertyName("numberdetail")]
        public List<NumberDetailItem> NumberDetail { get; set; } = new();
    }

    public sealed class NumberDetailItem
    {
        public string SellGroup { get; set; } = string.Empty;
        /// <summary>
        /// The remaining counts are strings, so any arithmetic on them needs a parse first.
        /// </summary>
        public string RemainingFree { get; set; } = string.Empty;
        public string RemainingQuantity { get; set; } = string.Empty;
        public string Oil { get; set; } = string.Empty;
    }

    public sealed class UserRightRecordPage
    {
        /// <summary>
        /// Empty when the response has no records field.
        /// </summary>
        public List<UserRightRecordItem> Records { get; set; } = new();
    }

    public sealed class UserRightRecordItem
    {
        public string Desc { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
        public string TimeFormat { get; set; } = string.Empty;
    }

    public sealed class ProductInfoItem
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string ProductType { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string Duration { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
        public string SellQuantity { get; set; } = string.Empty;
        public string OriginalPrice { get; set; } = string.Empty;
        public string RealPrice { get; set; } = string.Empty;
        /// <summary>
        /// Sort is held as text. Ordering products by it as a string would put "10" before "9", so
        /// numeric ordering needs a parse.
        /// </summary>
        public string Sort { get; set; } = string.Empty;
    }

    public sealed class CouponInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Price { get; set; } = string.Empty;
    }

    public sealed class UnifiedOrderResult
    {
        public string OutTradeNo { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty PayDataInfo, so PayData.EffectiveQrText can be read without a null
        /// check when the field is absent.
        /// </summary>
        public PayDataInfo PayData { get; set; } = new();
    }

    public sealed class PayDataInfo
    {
        public string CodeUrl { get; set; } = string.Empty;
        public string QrCode { get; set; } = string.Empty;

        /// <summary>The text to show as a QR code: the pay URL, else the QR text the server gave.</summary>
        public string EffectiveQrText => string.IsNullOrWhiteSpace(CodeUrl) ? QrCode : CodeUrl;
    }

    public sealed class OrderStatusItem
    {
        public string OutTradeNo { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string Fee { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
    }

    public static async Task<UserRightsInfo> GetUserRightsAsync(CancellationToken cancellationToken = default)
    {
        // The fresh rights go to MembershipStatusService before being returned. Any caller that
        // refreshes rights therefore also updates the membership state.
        var rights = (await AiComicDramaApiClient.SendLegacyAsync<UserRightsInfo>(1120, "UserRights", new Dictionary<string, object?>(), cancellationToken)).Data;
        MembershipStatusService.OnUserRightsRefreshed(rights);
        return rights;
    }

    public static async Task<UserRightRecordPage> GetUserRightRecordsAsync(string flag, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        // The page and size are passed as given, with no range check. The flag string selects
        // which records come back and is sent unchanged.
        var param = new Dictionary<string, object?> { ["flag"] = flag, ["page"] = page, ["pagesize"] = pageSize };
        return (await AiComicDramaApiClient.SendLegacyAsync<UserRightRecordPage>(1121, "UserRightRecord", param, cancellationToken)).Data;
    }

    public static async Task UserLogoutAsync(CancellationToken cancellationToken = default)
    {
        // The reply body is ignored; JsonElement only fills the type argument.
        await AiComicDramaApiClient.SendLegacyAsync<JsonElement>(1012, "UserLogout", new Dictionary<string, object?>(), cancellationToken);
    }

    public static async Task SubmitFeedbackAsync(string title, string type, string advice, string? contact, IReadOnlyList<string> imageUrls, CancellationToken cancellationToken = default)
    {
        // Contact may be null and is then sent as a null entry. The image URLs go as a list under
        // the key "url".
        var param = new Dictionary<string, object?> { ["title"] = title, ["type"] = type, ["advice"] = advice, ["contact"] = contact, ["url"] = imageUrls };
        await AiComicDramaApiClient.SendLegacyAsync<JsonElement>(10501, "SendAdvice", param, cancellationToken);
    }

    public static async Task<IReadOnlyList<ProductInfoItem>> GetProductInfoAsync(CancellationToken cancellationToken = default)
    {
        // A response without data gives an empty list, so callers never receive null.
        return (await AiComicDramaApiClient.SendLegacyAsync<List<ProductInfoItem>>(1101, "ProductInfo", new Dictionary<string, object?>(), cancellationToken)).Data ?? new List<ProductInfoItem>();
    }

    /// <summary>Returns the coupon on offer, or null when the server has none.</summary>
    public static async Task<CouponInfo?> GetCouponInfoAsync(CancellationToken cancellationToken = default)
    {
        var coupon = (await AiComicDramaApiClient.SendLegacyAsync<CouponInfo?>(1105, "CouponInfo", new Dictionary<string, object?>(), cancellationToken)).Data;
        // A coupon whose Id is blank counts as no coupon.
        return string.IsNullOrWhiteSpace(coupon?.Id) ? null : coupon;
    }

    /// <summary>
    /// Differs from the Alipay call only by code 1102 and the command name WxUnifiedOrder.
    /// </summary>
    public static Task<UnifiedOrderResult> CreateWxUnifiedOrderAsync(string productId, string couponId, CancellationToken cancellationToken = default)
    {
        return CreateUnifiedOrderAsync(1102, "WxUnifiedOrder", productId, couponId, cancellationToken);
    }

    /// <summary>
    /// Uses code 1103 and the command name AliUnifiedOrder, with the same parameters as the WeChat
    /// order.
    /// </summary>
    public static Task<UnifiedOrderResult> CreateAliUnifiedOrderAsync(string productId, string couponId, CancellationToken cancellationToken = default)
    {
        return CreateUnifiedOrderAsync(1103, "AliUnifiedOrder", productId, couponId, cancellationToken);
    }

    public static async Task<IReadOnlyList<OrderStatusItem>> GetOrderStatusListAsync(CancellationToken cancellationToken = default)
    {
        // A missing list becomes empty, as in GetProductInfoAsync.
        return (await AiComicDramaApiClient.SendLegacyAsync<List<OrderStatusItem>>(1104, "OrderStatus", new Dictionary<string, object?>(), cancellationToken)).Data ?? new List<OrderStatusItem>();
    }

    private static async Task<UnifiedOrderResult> CreateUnifiedOrderAsync(int cCode, string commandName, string productId, string couponId, CancellationToken cancellationToken)
    {
        // The product and coupon ids are passed through unchecked. Which coupon value means "no
        // coupon" is left to the caller.
        var param = new Dictionary<string, object?> { ["productid"] = productId, ["couponid"] = couponId };
        // The order result is returned as the server gave it. Its OutTradeNo is the key that
        // matches entries in GetOrderStatusListAsync.
        return (await AiComicDramaApiClient.SendLegacyAsync<UnifiedOrderResult>(cCode, commandName, param, cancellationToken)).Data;
    }
}
