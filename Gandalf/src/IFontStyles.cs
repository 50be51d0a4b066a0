/*
 * Names follow a pattern of role, then state, then alignment, as in ToolbarItemActiveLeft. A style
 * with no alignment suffix carries a single alignment.
 */
namespace Gandalf
{
    /// <summary>
    /// The font styles used by the app theme.
    /// </summary>
    public interface IFontStyles
    {
        FontStyle Badge { get; }
        FontStyle BodyCentered { get; }
        FontStyle BodyLeft { get; }
        FontStyle BodyLeftSpaced { get; }
        FontStyle BodyLeftSpacedItalic { get; }
        /// <summary>
        /// Button1 and Button2 are separate slots, and each has only one state.
        /// </summary>
        FontStyle Button1 { get; }
        FontStyle Button2 { get; }
        FontStyle CaptionCentered { get; }
        FontStyle CaptionHeaderLeft { get; }
        FontStyle CaptionHeaderRight { get; }
        FontStyle CaptionLeft { get; }
        FontStyle HeaderCenter { get; }
        /// <summary>
        /// BottomMenu, Tab and SmartButton styles come in Active and Inactive pairs, and a caller
        /// chooses between the two by state.
        /// </summary>
        FontStyle BottomMenuActive { get; }
        FontStyle BottomMenuInactive { get; }
        FontStyle ProgressSmall { get; }
        FontStyle CardTitle1Active { get; }
        /// <summary>
        /// SmartButtonActiveCenter also has a Selected variant, while SmartButtonLeft and
        /// SmartButtonRight carry no state.
        /// </summary>
        FontStyle SmartButtonActiveCenter { get; }
        FontStyle SmartButtonActiveCenterSelected { get; }
        FontStyle SmartButtonInactive { get; }
        FontStyle TabActive { get; }
        FontStyle TabInactive { get; }
        FontStyle Title { get; }
        FontStyle HeaderLeft { get; }
        FontStyle NavigationRight { get; }
        FontStyle CEText { get; }
        /// <summary>
        /// The toolbar item styles cover left, center and right for both active and inactive items.
        /// The Action variants exist only as active.
        /// </summary>
        FontStyle ToolbarItemActiveLeft { get; }
        FontStyle ToolbarItemInactiveLeft { get; }
        FontStyle ToolbarItemActiveCenter { get; }
        FontStyle ToolbarItemInactiveCenter { get; }
        FontStyle ToolbarItemActiveRight { get; }
        FontStyle ToolbarItemInactiveRight { get; }
        FontStyle ToolbarItemActionActiveLeft { get; }
        FontStyle ToolbarItemActionActiveCenter { get; }
        FontStyle ToolbarItemActionActiveRight { get; }
        /// <summary>
        /// CardTitle2 has Left and Center styles in both states, while CardTitle3 and CardTitle4
        /// are centered only.
        /// </summary>
        FontStyle CardTitle2ActiveLeft { get; }
        FontStyle CardTitle2InactiveLeft { get; }
        FontStyle CardTitle2ActiveCenter { get; }
        FontStyle CardTitle2InactiveCenter { get; }
        /// <summary>
        /// Only IconLabel adds a Disabled state beside Active and Inactive.
        /// </summary>
        FontStyle IconLabelActive { get; }
        FontStyle IconLabelInactive { get; }
        FontStyle IconLabelDisabled { get; }
        FontStyle CardTitle1EditActive { get; }
        FontStyle NavigationActionRightInactive { get; }
        FontStyle SmartButtonLeft { get; }
        FontStyle SmartButtonRight { get; }
        /// <summary>
        /// Card volume styles exist only in the active state and are numbered 1 to 3.
        /// </summary>
        FontStyle CardVolume1Active { get; }
        FontStyle CardTitle3ActiveCenter { get; }
        FontStyle CardTitle3InactiveCenter { get; }
        FontStyle BodyRight { get; }
        FontStyle CardTitle4ActiveCenter { get; }
        FontStyle CardTitle4InactiveCenter { get; }
        FontStyle CaptionAlertCentered { get; }
        FontStyle CardVolume3Active { get; }
        FontStyle CardVolume2Active { get; }
        FontStyle WelcomeTitle { get; }
        FontStyle WelcomeHeader { get; }
        FontStyle WelcomeBrandSlogan { get; }
        FontStyle LegalDisclaimerSmallBody { get; }
        FontStyle HomeChargingTitle { get; }
        FontStyle HomeChargingDescription { get; }
        /// <summary>
        /// AIAssistantText and AIAssistantFullText are separate slots, so the two can be styled
        /// differently.
        /// </summary>
        FontStyle AIAssistantHeader { get; }
        FontStyle AIAssistantText { get; }
        FontStyle AIAssistantFullText { get; }
    }
}
