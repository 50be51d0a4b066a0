/*
 * Holds the content of a billboard-style page element: a header label on a colored band, a first
 * instruction, an image and a second instruction. Each is a property that raises change
 * notification through SetProperty. CreateDefault builds a fully styled instance in one call,
 * taking the header color from RosStylingHelper and styling both instructions as centered
 * messages.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ROS.Common
{
    public class BillboardViewModel : PageElementViewModel
    {
        private LabelViewModel headerLabel;
        private PelnoDor headerBackgroundColor;
        private LabelViewModel instructionLabel1;
        private LabelViewModel instructionLabel2;
        private IconViewModel image;

        public LabelViewModel HeaderLabel
        {
            get { return headerLabel; }
            set { SetProperty(ref headerLabel, value); }
        }

        public PelnoDor HeaderBackgroundColor
        {
            get { return headerBackgroundColor; }
            set { SetProperty(ref headerBackgroundColor, value); }
        }

        public LabelViewModel InstructionLabel1
        {
            get { return instructionLabel1; }
            set { SetProperty(ref instructionLabel1, value); }
        }

        public IconViewModel Image
        {
            get { return image; }
            set { SetProperty(ref image, value); }
        }

        public LabelViewModel InstructionLabel2
        {
            get { return instructionLabel2; }
            set { SetProperty(ref instructionLabel2, value); }
        }

        /// <summary>
        /// Assigns the backing fields directly in the object initializer, so no property-change
        /// notification fires while the object is being built. Both instructions get one line of
        /// spacing, only the second is bolded, and the icon keeps an empty normal color.
        /// </summary>
        public static BillboardViewModel CreateDefault(string headerText, string instruction1, string imageName, string instruction2)
        {
            return new BillboardViewModel
            {
                headerLabel = RosStylingHelper.CreateHeaderLabel(headerText),
                headerBackgroundColor = RosStylingHelper.MessageHeaderBackgroundColor,
                instructionLabel1 =
                    RosStylingHelper.CreateCenteredMessageLabel(instruction1).Weighted("").Spaced(1, LineSpaceUnit.Lines),
                image = new IconViewModel { NormalColor = PelnoDor.Empty, IconName = imageName },
                instructionLabel2 = RosStylingHelper.CreateCenteredMessageLabel(instruction2).Bolded().Spaced(1, LineSpaceUnit.Lines)
            };
        }
    }
}
