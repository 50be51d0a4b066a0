/*
 * Builds the label, icon, font-style and page-element view models used by the ROS pages, taking
 * colors and fonts from the light theme. Most style fields are read from the theme once, when the
 * class is first initialized, while the indented centered style is built lazily on first use. The
 * element helpers append to a caller's list in a fixed visual order: a spacer when needed, matte
 * bands around a title, then content. AddQuestionnaireElements builds on AddHeader and the bullet
 * style to render a questionnaire summary.
 */
using Gandalf.Classes;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.EntryFlow.Elements;
using ConnectionProgressViewModel = Gandalf.ViewModels.EntryFlow.Elements.ConnectionProgressViewModel;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Gandalf.ROS.Common
{
    public static class RosStylingHelper
    {
        public const float HeaderTopSpace = 22f;
        public const string DefaultBullet = "•";
        public static PelnoDor MessageBackgroundColor => messageBackgroundColor;
        public static PelnoDor MessageHeaderBackgroundColor => messageHeaderBackgroundColor;
        public static PelnoDor MessageTitleBackgroundColor => messageTitleBackgroundColor;
        private static PelnoDor messageBackgroundColor = SharedThemeManager.LightTheme.Background;
        private static PelnoDor messageHeaderBackgroundColor = SharedThemeManager.LightTheme.Background3;
        private static PelnoDor messageTitleBackgroundColor = SharedThemeManager.LightTheme.Background3;

        private static FontStyle messageFont = SharedThemeManager.LightTheme.FontStyles.BodyLeftSpaced;
        private static FontStyle messageItalicsFont = SharedThemeManager.LightTheme.FontStyles.BodyLeftSpacedItalic;
        private static FontStyle centeredMessageFont = SharedThemeManager.LightTheme.FontStyles.BodyCentered;

        private static FontStyle headerFont = SharedThemeManager.LightTheme.FontStyles.CaptionHeaderLeft;
        private static FontStyle titleFont = SharedThemeManager.LightTheme.FontStyles.BodyLeft;
        private static FontStyle captionHeaderFont = SharedThemeManager.LightTheme.FontStyles.CaptionHeaderLeft;
        private static FontStyle messageTinyFont = SharedThemeManager.LightTheme.FontStyles.CaptionHeaderLeft;
        /// <summary>
        /// Created on the first call of CreateCloudUnavailableElements and reused after that. Its
        /// indents are the CreateIndentedStyle defaults.
        /// </summary>
        private static Lazy<FontStyle> indentedCenteredMessageFontStyleLazy = new Lazy<FontStyle>(() => CreateIndentedStyle(SharedThemeManager.LightTheme.FontStyles.BodyCentered));
        /// <summary>
        /// The standard short-date pattern, which CreateFormattedDateString applies with the
        /// current UI culture.
        /// </summary>
        public static string DateFormatString { get; } = "d";

        #region Styling Helpers
        /// <summary>
        /// Null arguments fall back to 12 for the first-line and hanging indents and to -12 for the
        /// tail. An explicit 0 is kept, because ?? replaces only null. Example:
        /// CreateIndentedStyle(style, 20) gives 20, 12 and -12.
        /// </summary>
        public static FontStyle CreateIndentedStyle(this FontStyle originalStyle, float? headIndent = null, float? hangingIndent = null, float? tailIndent = null)
        {
            var result = originalStyle;
            result.FirstLineHeadIndent = headIndent ?? 12;
            result.HangingHeadIndent = hangingIndent ?? 12;
            result.TailIndent = tailIndent ?? -12;

            return result;
        }
        public static LabelViewModel CreateMessageLabel(string text)
        {
            return new LabelViewModel()
            {
                FontStyle = messageFont,
                Text = text,
            };
        }
        public static LabelViewModel CreateItalicsMessageLabel(string text)
        {
            return new LabelViewModel()
            {
                FontStyle = messageItalicsFont,
                Text = text,
            };
        }
        public static LabelViewModel CreateCenteredMessageLabel(string text)
        {
            return new LabelViewModel()
            {
                FontStyle = centeredMessageFont,
                Text = text,
            };
        }
        public static LabelViewModel CreateTitleLabel(string text)
        {
            return new LabelViewModel()
            {
                FontStyle = titleFont,
                Text = text,
            };
        }
        public static LabelViewModel CreateHeaderLabel(string text)
        {
            return new LabelViewModel()
            {
                FontStyle = headerFont,
                Text = text,
            };
        }

        /// <summary>
        /// Brand-tinted icons use the theme's Brand color, while CreateTintedIcon below uses
        /// Element instead.
        /// </summary>
        public static IconViewModel CreateBrandTintedIcon(string imageName)
        {
            return new IconViewModel
            {
                NormalColor = SharedThemeManager.LightTheme.Brand,
                IconName = imageName
            };
        }

        public static IconViewModel CreateTintedIcon(string imageName)
        {
            return new IconViewModel
            {
                NormalColor = SharedThemeManager.LightTheme.Element,
                IconName = imageName
            };
        }

        public static string CreateFormattedDateString(DateTimeOffset date)
        {
            return date.ToString(DateFormatString, CultureInfo.CurrentUICulture);
        }

        public static LabelViewModel CreateCaptionHeader(string text)
        {
            return new LabelViewModel()
            {
                FontStyle = captionHeaderFont,
                Text = text
            };
        }

        /// <summary>
        /// Starts from the theme's centered header style and sets its weight to bold before
        /// assigning it to the label.
        /// </summary>
        public static LabelViewModel CreateCenterHeader(string text)
        {
            var centerStyle = SharedThemeManager.LightTheme.FontStyles.HeaderCenter;
            centerStyle.Weight = "Bold";

            return new LabelViewModel()
            {
                FontStyle = centerStyle,
                Text = text
            };
        }

        public static LabelViewModel CreateTinyFooterText(string text)
        {
            // Writes to the shared static style field, so the upper-case setting stays off for
            // every later use of that field, not just for this label.
            messageTinyFont.ForceToUpperCase = false;
            return new LabelViewModel()
            {
                FontStyle = messageTinyFont,
                Text = text
            };
        }

        public static void UpdateStatusText(ConnectionProgressViewModel status)
        {
            // Progress is treated as a 0 to 100 value. Dividing by 100 is needed because the 0%
            // format multiplies by 100 again. Example: 42.6 becomes 0.426 and is shown as "43%".
            double progress = status.Progress / 100d;
            status.SetStatusText($"{progress:0%}");
        }
        #endregion

        #region Adding Elements
        public static void AddHeader(List<PageElementViewModel> result, string text, bool autoAddTopSpace = true)
        {
            var matteColor = SharedThemeManager.LightTheme.Background3;
            var backgroundColor = SharedThemeManager.LightTheme.Background;

            //Add space to header
            if (autoAddTopSpace && result.Count > 0)
                result.Add(new DividerPageElementViewModel
                {
                    Height = HeaderTopSpace,
                    BackgroundColor = backgroundColor,
                    IndentationLevel = -1
                });

            // When the optional spacer is skipped for an empty list, a header at the top of the
            // page starts directly with this 16.5-high matte band. In all, AddHeader appends three
            // or four elements.
            result.Add(new DividerPageElementViewModel
            {
                Height = 16.5f,
                BackgroundColor = matteColor,
                IndentationLevel = -1
            });

            result.Add(MessagePageElementViewModel.CreateTitleWithText(text));

            result.Add(new DividerPageElementViewModel
            {
                Height = 5f,
                BackgroundColor = matteColor,
                IndentationLevel = -1
            });
        }

        public static LabelViewModel CreateDefaultBullet()
        {
            var label = CreateMessageLabel(DefaultBullet);
            label.FontStyle = CreateDefaultBulletStyle();
            return label;
        }

        public static FontStyle CreateDefaultBulletStyle()
        {
            // Message font with a hanging indent of 12; AddQuestionnaireElements overrides both
            // indents again for answers.
            var result = messageFont;
            result.HangingHeadIndent = 12;
            return result;
        }

        internal static void AddQuestionnaireElements(RSRQuestionnaireInfo questionnaire, DateTimeOffset receivedDate, List<PageElementViewModel> elements)
        {
            // A null questionnaire adds nothing. A non-null one must have a non-null Questions
            // list, since the loop iterates it directly.
            if (questionnaire != null)
            {
                int summaryIndex = elements.Count;
                AddHeader(elements, Resources.Strings.ROSNewRSRSummaryTitle, false); //"Summary"
                // Inserted at the count taken before AddHeader, so this divider line lands ahead
                // of the header's three elements rather than after them. The order is divider,
                // 16.5 matte band, summary title, 5 matte band.
                elements.Insert(summaryIndex, new DividerPageElementViewModel
                {
                    IndentationLevel = -1,
                    BackgroundColor = SharedThemeManager.LightTheme.Divider
                });

                var questionStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeftSpaced;
                questionStyle.ForceToUpperCase = true;
                // Answer style: the bullet style with its indents replaced by 18 for the first
                // line and 30 for wrapped lines.
                var answerStyle = CreateDefaultBulletStyle();
                answerStyle.FirstLineHeadIndent = 18;
                answerStyle.HangingHeadIndent = 30;

                elements.Add(MessagePageElementViewModel.CreateDefaultWithText(string.Empty));
                foreach (var question in questionnaire.Questions)
                {
                    // The free-text question is recognised by this title id. It is shown only when
                    // some answer has non-blank OtherAnswer text, and then under the localized
                    // description title instead of its own id.
                    if (question.TitleId == "ROSOtherAnswerTitle")
                    {
                        if (question.Answers == null
                            || !question.Answers.Any(x => !string.IsNullOrWhiteSpace(x.OtherAnswer)))
                        {
                            continue; //No 'other' choice for this question - skip it.
                        }

                        elements.Add(new Gandalf.ViewModels.Common.Pages.ParagraphPageElementViewModel(Resources.Strings.ROSRftDetailsTitleYourDescription, questionStyle));
                    }
                    else
                    {
                        elements.Add(new Gandalf.ViewModels.Common.Pages.ParagraphPageElementViewModel(question.TitleId, questionStyle));
                    } 
                    StringBuilder questionAnswers = new StringBuilder();
                    // Answers may be null for questions other than the "other" one; such a
                    // question then gets no answer lines.
                    var avilableAnswers = question.Answers?.Where(x => x.IsSelectedAnswer || x.OtherAnswer != null).ToArray();
                    // Each kept answer becomes one bullet line, separated by newlines, and
                    // TextualAnswerFallback wins over OtherAnswer. Example: a selected answer with
                    // fallback "Loud" and an unselected one with OtherAnswer "buzz" give "• Loud"
                    // and "• buzz" on two lines. An answer with neither text adds only the
                    // separator.
                    for (int i = 0; i < (avilableAnswers?.Length ?? 0); ++i)
                    {
                        if (i > 0)
                            questionAnswers.Append(Environment.NewLine);
                        var answer = avilableAnswers[i];
                        if(answer.TextualAnswerFallback != null)
                            questionAnswers.Append("• " + answer.TextualAnswerFallback);
                        else if(answer.OtherAnswer != null)
                            questionAnswers.Append("• " + answer.OtherAnswer);
                    }
                    // The answer paragraph is added even when no answers were kept, which leaves
                    // an empty paragraph under the question.
                    elements.Add(new Gandalf.ViewModels.Common.Pages.ParagraphPageElementViewModel(questionAnswers.ToString(), answerStyle));
                }
                elements.Add(MessagePageElementViewModel.CreateDefaultWithText(Environment.NewLine));   //Add space before the date label
                var title = CreateFormattedDateString(receivedDate); //Add "Sent" message
                elements.Add(new ReceivedPageElementViewModel(null, title, SharedThemeManager.LightTheme.Background));
            }
        }
        #endregion

        #region RSR
        /// <summary>
        /// This is an iterator, so each enumeration creates new element instances: a 30-high
        /// spacer, the image, another spacer, a centered title, then the message in the lazily
        /// built indented centered style.
        /// </summary>
        public static IEnumerable<PageElementViewModel> CreateCloudUnavailableElements()
        {
            yield return new DividerPageElementViewModel
            {
                BackgroundColor = RosStylingHelper.messageBackgroundColor,
                IndentationLevel = -1,
                Height = 30
            };


            yield return ImagePageElementViewModel.CreateWithImage("menu_hearingaidupdate_m");
            yield return new DividerPageElementViewModel
            {
                BackgroundColor = RosStylingHelper.messageBackgroundColor,
                IndentationLevel = -1,
                Height = 30
            };

            yield return
                new ParagraphPageElementViewModel(Resources.Strings.ROSGlobalFlagOffAlertTitle,
                    SharedThemeManager.LightTheme.FontStyles.HeaderCenter);
            yield return
                new ParagraphPageElementViewModel(Resources.Strings.ROSGlobalFlagOffAlertMessage,
                    indentedCenteredMessageFontStyleLazy.Value);
        }
        #endregion
    }
}
