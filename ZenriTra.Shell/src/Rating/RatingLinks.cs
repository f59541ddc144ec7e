namespace ZenriTra.Shell.Rating;

/// <summary>
/// Where the app's store listings take a review.
/// </summary>
public static class RatingLinks
{
    /// <summary>Microsoft Store product identity.</summary>
    public const string Windows = "ms-windows-store://review/?ProductId=STORE_PRODUCT_ID_PLACEHOLDER";

    public const string Mac = "https://apps.apple.com/app/idAPP_STORE_ID_PLACEHOLDER?action=write-review";
    /// <summary>
    /// Read only by whatever decides to offer the Mac review route.
    /// </summary>
    public const bool MacListingPublic = true;

    public static string ForMac => Mac;
}
