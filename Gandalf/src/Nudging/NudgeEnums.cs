/*
 * Enumerates nudge tip groups, arrow and placement directions, the items a nudge can point at,
 * nudging levels and tip kinds.
 */
namespace Gandalf.Nudging
{
    public enum GuidingTipGroup
    {
        Program = 0,
        QuickButtons = 1,
        SoundEnhancer = 2,
        MyMenu = 3,
        GeneralHIInfo = 4
    }

    public enum NudgeArrowDirection
    {
        Up = 0,
        Down = 1,
        Left = 2,
        Right = 3,
        LeftAndRight = 4,
        NoArrow = 5
    }

    public enum NudgeDirection
    {
        Vertical = 0,
        Horizontical = 1,
        Above = 2,
        Middle = 3
    }

    /// <summary>
    /// NoItem, at zero, is what an unset NudgeItem holds by default. Every other value falls in the
    /// consecutive block 9901 to 9919.
    /// </summary>
    public enum NudgeItem
    {
        NoItem = 0,
        AllAroundProgram = 9901,
        RestaurantProgram = 9902,
        OutdoorProgram = 9903,
        MusicProgram = 9904,
        TopCaroussel = 9905,
        QuickButtonsAll = 9906,
        QuickButtonNoiseFilter = 9907,
        QuickButtonSpeechClarity = 9908,
        QuickButtonHearEveryone = 9909,
        QuickButtonNoiseFilterWind = 9910,
        QuickButtonTrebleAndBass = 9911,
        QuickButtonSpeechFocus = 9912,
        ProgramOverViewThumb = 9913,
        SoundEnhancer = 9914,
        Cards = 9915,
        AssistAndRemoteTab = 9916,
        Mixin = 9917,
        NonRechargeableBatteryPresent = 9918,
        RechargeableBatteryPresent = 9919
    }

    public enum NudgingLevel
    {
        /// <summary>
        /// NoNudgingLevel is -1, so the three levels keep the values 0 to 2.
        /// </summary>
        NoNudgingLevel = -1,
        NewToHearingLevel = 0,
        LearnMoreLevel = 1,
        ExpertLevel = 2
    }

    public enum TipType
    {
        /// <summary>
        /// NoTip, at zero, is also the default value of an unset TipType.
        /// </summary>
        NoTip = 0,
        MotivationalTip = 1,
        FunctionalTip = 2
    }
}
