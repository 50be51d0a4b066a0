/*
 * Holds the text formatting values for one kind of label and builds the app's fixed set of named
 * styles from them. FontStyle is a plain value type that derives two values from what it stores:
 * FullName, the family name with the weight appended, and Kerning, the tracking scaled by the
 * size. FontStyles takes an IAppTheme, fills one get-only property per style in its constructor
 * and exposes them through IFontStyles. The shared family name comes from a static field read from
 * CommonConfig, which is set before the constructor reads it. The theme must not be null, and its
 * colours are read only once, during construction.
 */
using System;
using Resources;

namespace Gandalf
{
    /// <summary>
    /// Value type: copying a style and changing the copy leaves the original untouched, which is
    /// why callers read, modify and write the whole struct back.
    /// </summary>
    public struct FontStyle
    {
        /// <summary>
        /// The weight strings are joined verbatim into FullName, so changing one here changes the
        /// resolved font name of every style that uses it; UltraLight with Name "X" gives
        /// "X-UltraLight".
        /// </summary>
        public const string FontWeightUltraLight = "UltraLight";
        /// <summary>
        /// Thin is the weight of the large display styles below: ProgressSmall, the CardTitle and
        /// CardVolume styles, WelcomeTitle, WelcomeBrandSlogan and AIAssistantText.
        /// </summary>
        public const string FontWeightThin = "Thin";
        /// <summary>
        /// Light is used by the body, caption, smart button and most toolbar styles; with Name "X"
        /// FullName gives "X-Light".
        /// </summary>
        public const string FontWeightLight = "Light";
        /// <summary>
        /// Regular and Medium are both empty, so FullName falls back to the bare family name for
        /// them and the two cannot be told apart by weight.
        /// </summary>
        public const string FontWeightRegular = "";
        public const string FontWeightMedium = "";
        /// <summary>
        /// Only BodyLeftSpacedItalic uses this value.
        /// </summary>
        public const string FontWeightItalic = "Italic";
        /// <summary>
        /// Bold is used by Badge, HomeChargingTitle, ToolbarItemActiveCenter, the three
        /// ToolbarItemAction styles and NavigationActionRightInactive.
        /// </summary>
        public const string FontWeightBold = "Bold";
        public const string FontWeightBlack = "Black";
        /// <summary>
        /// Only CEText uses Heavy.
        /// </summary>
        public const string FontWeightHeavy = "Heavy";

        /// <summary>
        /// Family name without the weight. FullName reads it, and when it is null FullName returns
        /// null whatever the weight is.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Family name joined to the weight with a hyphen, e.g. Name "X" and Weight "Bold" give
        /// "X-Bold"; a blank or whitespace weight, or a null Name, returns Name unchanged.
        /// </summary>
        public string FullName
        {
            get
            {
                // The null check stops a lone weight from producing "-Bold", because string
                // concatenation would otherwise treat a null Name as empty. A weight of " " counts
                // as blank here, so the result is Name alone.
                if (Name != null && !string.IsNullOrWhiteSpace(Weight))
                    return Name + "-" + Weight;
                else
                    return Name;
            }
        }

        /// <summary>
        /// Kerning scales with Size, so a FontStyle created without setting Size gets a kerning of
        /// 0 whatever its Tracking is.
        /// </summary>
        public float Size { get; set; }

        /// <summary>
        /// Weight is a free string and is not limited to the constants above. FullName appends any
        /// non-blank value to Name, and it treats null the same as blank.
        /// </summary>
        public string Weight { get; set; }

        /// <summary>
        /// Nullable so that an unset tracking counts as zero in Kerning rather than forcing every
        /// style to state it.
        /// </summary>
        public float? Tracking { get; set; }

        /// <summary>
        /// Tracking is in thousandths of the font size: Size 17 with Tracking -20 gives 17 * -20 /
        /// 1000 = -0.34.
        /// </summary>
        public float Kerning => Size * (Tracking ?? 0) / 1000.0f;

        /// <summary>
        /// Styles here use Left, Center or Right; a FontStyle built without setting it gets the
        /// enum's zero value.
        /// </summary>
        public Alignment HorizontalAlignment { get; set; }

        /// <summary>
        /// TextColor is the one colour that every style in FontStyles sets, and each one takes it
        /// from an IAppTheme property during construction.
        /// </summary>
        public PelnoDor TextColor { get; set; }

        public PelnoDor NormalColor { get; set; }
        public PelnoDor SelectedColor { get; set; }
        public PelnoDor DisabledColor { get; set; }

        /// <summary>
        /// Only CaptionHeaderLeft, CaptionHeaderRight and WelcomeHeader set this to true; every
        /// other style keeps the default of false.
        /// </summary>
        public bool ForceToUpperCase { get; set; }

        /// <summary>
        /// Tells how LineSpace is read; the styles here that set LineSpace use Lines, so 1.5 means
        /// one and a half times the line height.
        /// </summary>
        public LineSpaceUnit LineSpaceUnit { get; set; }

        /// <summary>
        /// Left at 0 by styles that do not set it, together with the default LineSpaceUnit.
        /// </summary>
        public float LineSpace { get; set; }

        /// <summary>
        /// None of the styles in FontStyles set the three indent values, so they stay at 0 unless a
        /// caller sets them on its own copy.
        /// </summary>
        public float FirstLineHeadIndent { get; set; }

        public float HangingHeadIndent { get; set; }

        public float TailIndent { get; set; }
    }

    /// <summary>
    /// Builds every named style once from the theme; each getter returns a copy of the struct, so
    /// callers cannot alter the shared style.
    /// </summary>
    public class FontStyles : IFontStyles
    {
        /// <summary>
        /// Each style is stored in a get-only property, so it cannot be replaced after
        /// construction. Theme properties are read only here, so if the theme later returns other
        /// values, these styles do not change.
        /// </summary>
        public FontStyles(IAppTheme theme)
        {
            // Every style reads its colour from the theme, so a null theme would fail partway
            // through; rejecting it up front keeps construction all-or-nothing.
            if (theme == null)
                throw new ArgumentNullException(nameof(theme));

            // All styles share the family name and a tracking of -20; they differ in alignment,
            // weight, size and theme colour.
            Badge = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightBold,
                Tracking = -20,
                Size = 12,
                TextColor = theme.Background
            };

            // Only a few styles set LineSpace; the rest keep 0 with the default unit.
            BodyCentered = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element,
                LineSpace = 1.5f,
                LineSpaceUnit = LineSpaceUnit.Lines
            };

            // Same values as CaptionLeft: Left, Light, size 17, theme.Element, with LineSpace left
            // at 0.
            BodyLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element,
            };

            // Uses LineSpace 1.2 in Lines, the same spacing as BodyLeftSpacedItalic and
            // LegalDisclaimerSmallBody; BodyCentered uses 1.5.
            BodyLeftSpaced = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element,
                LineSpace = 1.2f,
                LineSpaceUnit = LineSpaceUnit.Lines
            };
            
            // The italic look comes through the weight suffix, so FullName becomes the family name
            // followed by "-Italic".
            BodyLeftSpacedItalic = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightItalic,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element,
                LineSpace = 1.2f,
                LineSpaceUnit = LineSpaceUnit.Lines
            };

            // Regular weight is empty, so this style resolves to the bare family name.
            Button1 = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Element
            };

            // Differs from Button1 only in colour, theme.Brand instead of theme.Element; size 15
            // gives kerning 15 * -20 / 1000 = -0.3.
            Button2 = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Brand
            };

            // Same values as BodyCentered except that LineSpace stays at 0 with the default unit.
            CaptionCentered = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            // ForceToUpperCase asks the renderer to upper-case the text; the stored string is left
            // as given.
            CaptionHeaderLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Element,
                ForceToUpperCase = true
            };

            // Right-aligned counterpart of CaptionHeaderLeft, also upper-cased by the renderer.
            CaptionHeaderRight = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Right,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Element,
                ForceToUpperCase = true
            };

            // Identical in every value to BodyLeft.
            CaptionLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            // Regular weight, so FullName is the bare family name. HeaderLeft has the same values
            // with Left alignment, and Title has them with theme.TitleText.
            HeaderCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            // BottomMenuActive and BottomMenuInactive differ only in colour: theme.Brand for
            // active and theme.Element for inactive. Size 12 gives kerning -0.24.
            BottomMenuActive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 12,
                TextColor = theme.Brand
            };

            BottomMenuInactive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 12,
                TextColor = theme.Element
            };

            // Bold at size 15 on theme.Background; the description below keeps the size but uses
            // Light and theme.BackgroundDialog3.
            HomeChargingTitle = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightBold,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Background
            };

            HomeChargingDescription = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 15,
                TextColor = theme.BackgroundDialog3
            };

            // Same weight and size as CardTitle1Active and CardTitle1EditActive, and only the
            // colour differs; size 26 gives kerning 26 * -20 / 1000 = -0.52.
            ProgressSmall = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 26,
                TextColor = theme.Element
            };

            // Uses theme.ElementContrast, whereas CardTitle1EditActive uses theme.Element.
            CardTitle1Active = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 26,
                TextColor = theme.ElementContrast
            };

            // The three SmartButton centre styles share Light at size 15 and differ only in
            // colour: theme.Element here, theme.ElementDialog for inactive and theme.Background3
            // for selected.
            SmartButtonActiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Element
            };

            SmartButtonInactive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 15,
                TextColor = theme.ElementDialog
            };

            SmartButtonActiveCenterSelected = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Background3
            };

            // TabActive is the only style here that sets SelectedColor; NormalColor and
            // DisabledColor stay at their defaults in every style.
            TabActive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Brand,
                SelectedColor = theme.ElementContrast
            };

            // Text uses theme.Element, where TabActive uses theme.Brand.
            TabInactive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Element
            };

            // The only style that takes theme.TitleText.
            Title = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 17,
                TextColor = theme.TitleText
            };

            // Left-aligned counterpart of HeaderCenter with identical other values.
            HeaderLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            // Identical in every value to ToolbarItemActiveRight.
            NavigationRight = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Right,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Brand
            };

            // Heavy at size 25 gives FullName ending in "-Heavy" and kerning 25 * -20 / 1000 =
            // -0.5.
            CEText = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightHeavy,
                Tracking = -20,
                Size = 25,
                TextColor = theme.ElementDialog
            };

            // Toolbar styles come in Left, Center and Right versions. The active ones take
            // theme.Brand and the inactive ones take theme.Element.
            ToolbarItemActiveLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Brand
            };

            ToolbarItemInactiveLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            // Unlike the left and right active toolbar styles, this one is Bold, and it has the
            // same values as ToolbarItemActionActiveCenter.
            ToolbarItemActiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightBold,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Brand
            };

            ToolbarItemInactiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            ToolbarItemActiveRight = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Right,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Brand
            };

            ToolbarItemInactiveRight = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Right,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            // All three Action styles are Bold with theme.Brand and differ only in alignment.
            ToolbarItemActionActiveLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightBold,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Brand
            };

            ToolbarItemActionActiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightBold,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Brand
            };

            ToolbarItemActionActiveRight = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Right,
                Weight = FontStyle.FontWeightBold,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Brand
            };

            // Size 40 gives kerning 40 * -20 / 1000 = -0.8. The CardTitle2 active styles use
            // theme.ElementContrast and the inactive ones use theme.ElementDialog.
            CardTitle2ActiveLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 40,
                TextColor = theme.ElementContrast
            };

            CardTitle2InactiveLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 40,
                TextColor = theme.ElementDialog
            };

            CardTitle2ActiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 40,
                TextColor = theme.ElementContrast
            };

            CardTitle2InactiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 40,
                TextColor = theme.ElementDialog
            };

            // IconLabelActive and IconLabelInactive differ only in colour, Brand against Element,
            // at size 12.
            IconLabelActive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 12,
                TextColor = theme.Brand
            };

            IconLabelInactive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 12,
                TextColor = theme.Element
            };

            // Same values as IconLabelInactive, including the colour.
            IconLabelDisabled = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 12,
                TextColor = theme.Element
            };

            // Same as CardTitle1Active except the colour, theme.Element instead of
            // theme.ElementContrast.
            CardTitle1EditActive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 26,
                TextColor = theme.Element
            };

            // Bold, right-aligned, size 17, on theme.Element.
            NavigationActionRightInactive = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Right,
                Weight = FontStyle.FontWeightBold,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            // Same values as SmartButtonActiveCenter with Left alignment; SmartButtonRight below
            // is the Right-aligned version.
            SmartButtonLeft = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Element
            };

            SmartButtonRight = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Right,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 15,
                TextColor = theme.Element
            };

            // The CardVolume styles run from 70 to 150, far larger than the text styles, so with
            // -20 tracking their kerning is bigger too: 150 gives -3.
            CardVolume1Active = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 150,
                TextColor = theme.ElementContrast
            };

            // Size 23 gives kerning -0.46. As with CardTitle2, active uses theme.ElementContrast
            // and inactive uses theme.ElementDialog.
            CardTitle3ActiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 23,
                TextColor = theme.ElementContrast
            };

            CardTitle3InactiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 23,
                TextColor = theme.ElementDialog
            };

            // Right-aligned counterpart of BodyLeft.
            BodyRight = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Right,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Element
            };

            // Size 19 gives kerning 19 * -20 / 1000 = -0.38.
            CardTitle4ActiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 19,
                TextColor = theme.ElementContrast
            };

            CardTitle4InactiveCenter = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 19,
                TextColor = theme.ElementDialog
            };

            // The only style that takes theme.Alert; otherwise it matches CaptionCentered.
            CaptionAlertCentered = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Alert
            };

            // Size 70, the smallest CardVolume style, gives kerning -1.4.
            CardVolume3Active = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 70,
                TextColor = theme.ElementContrast
            };

            // Size 125 gives kerning 125 * -20 / 1000 = -2.5.
            CardVolume2Active = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Center,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 125,
                TextColor = theme.ElementContrast
            };

            // The Welcome styles all take theme.Background and left alignment; size 48 gives
            // kerning -0.96.
            WelcomeTitle = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 48,
                TextColor = theme.Background
            };

            // Regular weight resolves to the bare family name, and the text is shown upper-cased.
            WelcomeHeader = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 17,
                TextColor = theme.Background,
                ForceToUpperCase = true
            };

            // Size 60, the same as AIAssistantText, gives kerning -1.2.
            WelcomeBrandSlogan = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 60,
                TextColor = theme.Background
            };

            // The only style that takes theme.BackgroundDialog2; size 13 gives kerning -0.26.
            LegalDisclaimerSmallBody = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 13,
                TextColor = theme.BackgroundDialog2,
                LineSpace = 1.2f,
                LineSpaceUnit = LineSpaceUnit.Lines
            };
                        
            // Size 20 gives kerning -0.4.
            AIAssistantHeader = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightRegular,
                Tracking = -20,
                Size = 20,
                TextColor = theme.ElementContrast
            };

            // Thin at size 60 on theme.ElementContrast, the same size as WelcomeBrandSlogan.
            AIAssistantText = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightThin,
                Tracking = -20,
                Size = 60,
                TextColor = theme.ElementContrast
            };

            // Size 22 gives kerning 22 * -20 / 1000 = -0.44.
            AIAssistantFullText = new FontStyle
            {
                Name = FontName,
                HorizontalAlignment = Alignment.Left,
                Weight = FontStyle.FontWeightLight,
                Tracking = -20,
                Size = 22,
                TextColor = theme.ElementContrast
            };
        }

        /// <summary>
        /// These properties can be assigned only in the constructor. One that is left unassigned
        /// keeps the default FontStyle, with a null Name and Size 0.
        /// </summary>
        public FontStyle Badge { get; }
        public FontStyle BodyCentered { get; }
        public FontStyle BodyLeft { get; }
        public FontStyle BodyLeftSpaced { get; }
        public FontStyle BodyLeftSpacedItalic { get; }
        public FontStyle Button1 { get; }
        public FontStyle Button2 { get; }
        public FontStyle CaptionCentered { get; }
        public FontStyle CaptionHeaderLeft { get; }
        public FontStyle CaptionHeaderRight { get; }
        public FontStyle CaptionLeft { get; }
        public FontStyle HeaderCenter { get; }
        public FontStyle BottomMenuActive { get; }
        public FontStyle BottomMenuInactive { get; }
        public FontStyle ProgressSmall { get; }
        public FontStyle CardTitle1Active { get; }
        public FontStyle SmartButtonActiveCenter { get; }
        public FontStyle SmartButtonActiveCenterSelected { get; }
        public FontStyle SmartButtonInactive { get; }
        public FontStyle TabActive { get; }
        public FontStyle TabInactive { get; }
        public FontStyle Title { get; }
        public FontStyle HeaderLeft { get; }
        public FontStyle NavigationRight { get; }
        public FontStyle CEText { get; }
        public FontStyle ToolbarItemActiveLeft { get; }
        public FontStyle ToolbarItemInactiveLeft { get; }
        public FontStyle ToolbarItemActiveCenter { get; }
        public FontStyle ToolbarItemInactiveCenter { get; }
        public FontStyle ToolbarItemActiveRight { get; }
        public FontStyle ToolbarItemInactiveRight { get; }
        public FontStyle ToolbarItemActionActiveLeft { get; }
        public FontStyle ToolbarItemActionActiveCenter { get; }
        public FontStyle ToolbarItemActionActiveRight { get; }
        public FontStyle CardTitle2ActiveLeft { get; }
        public FontStyle CardTitle2InactiveLeft { get; }
        public FontStyle CardTitle2ActiveCenter { get; }
        public FontStyle CardTitle2InactiveCenter { get; }
        public FontStyle IconLabelActive { get; }
        public FontStyle IconLabelInactive { get; }
        public FontStyle IconLabelDisabled { get; }
        public FontStyle CardTitle1EditActive { get; }
        public FontStyle NavigationActionRightInactive { get; }
        public FontStyle SmartButtonLeft { get; }
        public FontStyle SmartButtonRight { get; }
        public FontStyle CardVolume1Active { get; }
        public FontStyle CardTitle3ActiveCenter { get; }
        public FontStyle CardTitle3InactiveCenter { get; }
        public FontStyle BodyRight { get; }
        public FontStyle CardTitle4ActiveCenter { get; }
        public FontStyle CardTitle4InactiveCenter { get; }
        public FontStyle CaptionAlertCentered { get; }
        public FontStyle CardVolume3Active { get; }
        public FontStyle CardVolume2Active { get; }
        public FontStyle HomeChargingTitle { get; }
        public FontStyle HomeChargingDescription { get; }
        public FontStyle WelcomeTitle { get; }
        public FontStyle WelcomeHeader { get; }
        public FontStyle WelcomeBrandSlogan { get; }
        public FontStyle LegalDisclaimerSmallBody { get; }
        public FontStyle AIAssistantHeader { get; }
        public FontStyle AIAssistantText { get; }
        public FontStyle AIAssistantFullText { get; }

        /// <summary>
        /// Read once from CommonConfig when the type is first used, so every style shares one
        /// family.
        /// </summary>
        static readonly string FontName = CommonConfig.FontName;
    }
}
