using DraleLix.Drive.EASComponents.ProductInfo;

namespace DraleLix.Drive.EASComponents.StatusRegister
{
    /// <summary>
    /// Chooses the status register decoder for a product.
    /// </summary>
    public static class StatusRegisterFactory
    {
        /// <summary>
        /// Returns the decoder for the product's hardware type; never null. Gold, SimplIQ and
        /// Titan share one layout (DriveStatusRegister), which also serves an unknown product.
        /// </summary>
        public static IStatusRegister CreateStatusRegister(IDriveProductInfo productInfo)
        {
            return new DriveStatusRegister();
        }
    }
}
