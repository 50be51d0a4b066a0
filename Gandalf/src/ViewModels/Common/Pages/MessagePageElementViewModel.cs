using System;
using Gandalf.ROS.Common;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Represens a message shown to the user as part of a page
    /// </summary>
    public class MessagePageElementViewModel : PageElementViewModel
    {
        #region - Fields -

        LabelViewModel message;
        PelnoDor backgroundColor;

        #endregion

        #region - Constructors -

        /// <summary>
        /// Creates a centered with text.
        /// </summary>
        /// <returns>The centered with text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateDefaultCenteredWithText(string text)
        {
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateCenteredMessageLabel(text),
                 BackgroundColor = RosStylingHelper.MessageBackgroundColor
            };
        }

        /// <summary>
        /// Creates a centered and bold with text.
        /// </summary>
        /// <returns>The centered and bold with text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateDefaultCenteredAndBoldWithText(string text)
        {
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateCenterHeader(text),
                 BackgroundColor = RosStylingHelper.MessageBackgroundColor
            };
        }

        /// <summary>
        /// Creates a default with text.
        /// </summary>
        /// <returns>The default with text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateDefaultWithText(string text)
        {
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateMessageLabel(text),
                BackgroundColor = RosStylingHelper.MessageBackgroundColor
            };
        }

        /// <summary>
        /// Creates a italics with text.
        /// </summary>
        /// <returns>The italics with text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateItalicsWithText(string text)
        {
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateItalicsMessageLabel(text),
                BackgroundColor = RosStylingHelper.MessageBackgroundColor
            };
        }

        /// <summary>
        /// Creates the default with centered text.
        /// </summary>
        /// <returns>The default with centered text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateDefaultWithCenteredText(string text)
        {
            var result = new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateCenteredMessageLabel(text),
                BackgroundColor = RosStylingHelper.MessageBackgroundColor
            };
            return result;
        }

        /// <summary>
        /// Creates the title with text.
        /// </summary>
        /// <returns>The title with text.</returns>
        /// <param name="text">Text.</param>
        /// <param name="height">Height.</param>
        public static MessagePageElementViewModel CreateTitleWithText(string text, float? height = null)
        {
            // The height parameter is accepted but never used.
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateTitleLabel(text),
                BackgroundColor = RosStylingHelper.MessageTitleBackgroundColor
            };
        }

        /// <summary>
        /// Creates the header with text.
        /// </summary>
        /// <returns>The header with text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateHeaderWithText(string text)
        {
            // A null text becomes empty so ToUpper cannot throw; the header is always shown in
            // upper case.
            text = text ?? string.Empty;
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateHeaderLabel(text.ToUpper()),
                BackgroundColor = RosStylingHelper.MessageHeaderBackgroundColor
            };
        }

        /// <summary>
        /// Creates the header message with text.
        /// </summary>
        /// <returns>The header message with text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateHeaderMessageWithText(string text)
        {
            // Uses the normal message label on the header background.
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateMessageLabel(text),
                BackgroundColor = RosStylingHelper.MessageHeaderBackgroundColor
            };
        }

        /// <summary>
        /// Creates the caption header with text.
        /// </summary>
        /// <returns>The caption header with text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateCaptionHeaderWithText(string text)
        {
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateCaptionHeader(text),
                BackgroundColor = RosStylingHelper.MessageHeaderBackgroundColor
            };
        }

        /// <summary>
        /// Creates the cell footer message with text.
        /// </summary>
        /// <returns>The cell footer message with text.</returns>
        /// <param name="text">Text.</param>
        public static MessagePageElementViewModel CreateCellFooterMessageWithText(string text)
        {
            // An indentation of -1 places the footer one level to the left of top-level elements.
            return new MessagePageElementViewModel
            {
                Message = RosStylingHelper.CreateTinyFooterText(text),
                BackgroundColor = RosStylingHelper.MessageHeaderBackgroundColor,
                IndentationLevel = -1
            };
        }
        #endregion

        #region - Properties -

        /// <summary>
        /// Gets/sets the message
        /// </summary>
        public LabelViewModel Message
        {
            get { return this.message; }
            set
            {
                // Raises Message on every set, with no equality check.
                this.message = value;
                this.RaisePropertyChanged("Message");
            }
        }

        /// <summary>
        /// Gets/sets the background color of the view.
        /// </summary>
        public PelnoDor BackgroundColor
        {
            get { return this.backgroundColor; }
            // SetProperty raises only when the value actually changes.
            set { this.SetProperty(ref this.backgroundColor, value); }
        }
        #endregion
    }
}
