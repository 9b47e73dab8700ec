namespace DalviZo.Licensing
{
    /// <summary>
    /// Settings for license activation and the "Upgrade to Pro" button.
    /// AccessToken: the licensing service's access token (Activate scope) for this product; empty
    /// until the product is published, so every activation is refused.
    /// PurchaseUrl: replace PRODUCT_ID with the checkout link of the store; until then
    /// IsPurchaseUrlConfigured is false and the upgrade button only explains this.
    /// </summary>
    public static class CryptolensConfig
    {
        public const string AccessToken = "";

        public const string PurchaseUrl = "https://store.example/checkout/buy/PRODUCT_ID";

        public static bool IsPurchaseUrlConfigured => !PurchaseUrl.Contains("PRODUCT_ID");
    }
}
