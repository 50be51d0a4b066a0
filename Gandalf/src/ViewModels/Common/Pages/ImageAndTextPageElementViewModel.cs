using Gandalf;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Represents a view model that combines an icon and a text
    /// response in a centered manner in a page.
    /// </summary>
    public class ImageAndTextPageElementViewModel : PageElementViewModel
    {
        /// <summary>
        /// Creates a default instance with the specified text and color.
        /// </summary>
        /// <param name="text">
        /// The text to display in the tinted instance.
        /// </param>
        /// <param name="imageName">
        /// The name of the image to use when creating a tinted instance.
        /// </param>
        /// <returns>
        /// A tinted instance with the given text and image.
        /// </returns>
        public static ImageAndTextPageElementViewModel CreateTinted(string text, string imageName)
        {
            // The image is tinted with the brand colour and the caption is centred.
            return new ImageAndTextPageElementViewModel
            {
			    Text = new LabelViewModel
			    {
				    FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered,
				    Text = text
			    },
			    Image = new IconViewModel
			    {
				    IconName = imageName,
				    NormalColor = SharedThemeManager.LightTheme.Brand
			    }
            };
        }

        /// <summary>
        /// Gets or sets the text displayed in the <see cref="ImageAndTextPageElementViewModel"/>
        /// </summary>
        public LabelViewModel Text { get; set; }

        /// <summary>
        /// Gets or sets the ViewModel of the <see cref="IconViewModel"/> to display as part of the <see cref="ImageAndTextPageElementViewModel"/>
        /// </summary>
        public IconViewModel Image { get; set; }

        #region - Constructor -

        /// <summary>
        /// Intializes a new instance of <see cref="ImageAndTextPageElementViewModel"/>
        /// </summary>
        public ImageAndTextPageElementViewModel()
        {
        }

        #endregion
    }
}
