/*
 * Describes a bulleted list item: a bullet label, a text label, a background color and the spacing
 * between bullet and text. Every setter goes through SetProperty.
 */
using Gandalf.ROS.Common;

namespace Gandalf.ViewModels.Common.Pages
{
	public class ListItemPageElementViewModel : PageElementViewModel
	{
		#region PROPERTIES

		LabelViewModel bullet = RosStylingHelper.CreateDefaultBullet ();

		public LabelViewModel Bullet 
		{ 
			get
			{
				return bullet;
			}
			set
			{
				this.SetProperty(ref bullet, value);
			}
		}


		/// <summary>
		/// This field backs the Text property and starts as a message label with empty text.
		/// </summary>
		LabelViewModel message = RosStylingHelper.CreateMessageLabel (string.Empty);

		public LabelViewModel Text 
		{
			get
			{
				return message;
			}
			set
			{
				this.SetProperty(ref message, value);
			}
		}

		PelnoDor backgroundColor = RosStylingHelper.MessageBackgroundColor;

		public PelnoDor BackgroundColor 
		{ 
			get
			{
				return backgroundColor;
			}
			set
			{
				this.SetProperty(ref backgroundColor, value);
			}
		}

		/// <summary>
		/// Gap between bullet and text, 8 units unless changed.
		/// </summary>
		float textToBulletSpacing = 8;

		public float TextToBulletSpacing 
		{
			get
			{
				return textToBulletSpacing;
			} 
			set
			{
				this.SetProperty(ref textToBulletSpacing, value);
			}
		}
		#endregion

		/// <summary>
		/// Replaces the empty-text label from the field initializer with one holding text. The
		/// background assignment repeats the field's default value.
		/// </summary>
		public static ListItemPageElementViewModel CreateDefaultWithText(string text)
		{
			return new ListItemPageElementViewModel
			{
				Text = RosStylingHelper.CreateMessageLabel (text),
				BackgroundColor = RosStylingHelper.MessageBackgroundColor,
			};
		}
	}
}
