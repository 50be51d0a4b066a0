using Common;
using Gandalf;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Represents a page element that shows an image, 
    /// which could be specified as colored
    /// </summary>
    public class ImagePageElementViewModel : PageElementViewModel
    {
        #region - Constructor -

        /// <summary>
        /// Creates a default instance with a default contents mode and default color.
        /// </summary>
        /// <param name="imageName">
        /// The name of the image to display as part of this page element.
        /// </param>
        /// <remarks>
        /// The default contents mode is set to <see cref="ViewContentMode.Center"/>.
        /// The default tint color is set to <see cref="PelnoDor.Empty"/>.
        /// </remarks>
        /// <returns>
        /// A default instance with the specified image name.
        /// </returns>
        public static ImagePageElementViewModel CreateWithImage(string imageName, PelnoDor? tintColor = default(PelnoDor?), ViewContentMode contentMode = ViewContentMode.Center)
        {
            // A null tint falls back to PelnoDor.Empty.
            return new ImagePageElementViewModel
            {
                Image = new IconViewModel { IconName = imageName, NormalColor = tintColor ?? PelnoDor.Empty },
                ContentMode = contentMode
            };
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// Gets the image that the page element is supposed to render
        /// </summary>
        /// <returns>The image.</returns>
        public IconViewModel Image 
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the content mode of the <see cref="ImagePageElementViewModel"/>
        /// </summary>
        public ViewContentMode ContentMode { get; set; } = ViewContentMode.Center;

        #endregion
    }
}
