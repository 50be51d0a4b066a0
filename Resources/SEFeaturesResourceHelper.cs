namespace Resources
{
    /// <summary>
    /// Names the sound-enhancer feature definitions for a product; one set serves every product.
    /// </summary>
    public static class SEFeaturesResourceHelper
    {
        public static string GetSEFeaturesResourceName(Model.ProductInformation productInfo)
        {
            return "Resources.sefeatures.json";
        }
    }
}
