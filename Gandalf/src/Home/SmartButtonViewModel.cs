/*
 * Backs one smart-adjustment button on a card. Its Selected state is kept in step with a shared
 * SmartAdjustments owner. Selecting writes this button's Adjustment into the owner's
 * SelectedDefinition, and a weak subscription to the owner recomputes Selected on each
 * notification it raises. As a result, buttons sharing an owner stay selected only while their
 * Adjustment is the owner's SelectedDefinition. Taps do not select directly: OnSelect hands the
 * button to the CardViewModel. Connected, Muted and Disabled switch the colors and Enabled
 * together.
 */
using Gandalf.Home.SmartAdjust;
using MvvmCross.Core.ViewModels;
using ReSound.XPlatform.Helpers;
using System;
using MvvmCross.Platform.WeakSubscription;
using Gandalf.Nudging;
using MvvmCross.Platform;

namespace Gandalf.Home
{
    public class SmartButtonViewModel : MvxViewModel
    {
        /// <summary>
        /// Backs NudgeTag, which raises change notifications; NudgingTag below is a separate plain
        /// property that is not linked to it.
        /// </summary>
        private int nudgetag = 0;
        private string title;
        private PelnoDor titleColor;
        private bool selected;
        private PelnoDor selectedColor;
        private PelnoDor highlightedColor;
        private PelnoDor normalColor;
        private bool enabled;
        private CardViewModel owner;
        private SmartAdjustments adjustments;
        /// <summary>
        /// Handle for the current owner's subscription, kept so that it can be disposed when the
        /// owner is replaced and the old owner's notifications stop reaching this button.
        /// </summary>
        private MvxNotifyPropertyChangedEventSubscription adjustmentSubscription;
        private NudgingManager NudgingManager;

        public MvxCommand OnSelect { get; private set; }
        /// <summary>
        /// Replacing the owner disposes the old subscription before subscribing to the new one.
        /// Setting null leaves no subscription, so SelectedChanged never runs with a null owner.
        /// Assigning the same owner again does nothing.
        /// </summary>
        public SmartAdjustments AdjustmentOwner {
            get { return adjustments; }
            set {
                if (value != adjustments) {
                    adjustmentSubscription?.Dispose();
                    adjustments = value;
                    if (adjustments != null) {
                        adjustmentSubscription = adjustments.WeakSubscribe(SelectedChanged);
                    }
                    else {
                        adjustmentSubscription = null;
                    }
                }
            }
        }
        public SmartAdjustmentDefinition Adjustment { get; set; }

        public int NudgingTag { get; set; }
    
        public string Title {
            get { return title; }
            set {
                if (title != value) {
                    title = value;
                    RaisePropertyChanged("Title");
                }
            }
        }

        public int NudgeTag
        {
            get { return nudgetag; }
            set
            {
                if (nudgetag != value)
                {
                    nudgetag = value;
                    RaisePropertyChanged("NudgeTag");
                }
            }
        }

        public PelnoDor TitleColor {
            get { return titleColor; }
            set {
                if (titleColor != value) {
                    titleColor = value;
                    RaisePropertyChanged("TitleColor");
                }
            }
        }

        /// <summary>
        /// Reached only through the owner subscription, so adjustments is non-null here. When this
        /// recomputes false, the setter's else branch sees that SelectedDefinition already differs
        /// from Adjustment and leaves the owner untouched.
        /// </summary>
        void SelectedChanged(object sender, EventArgs empty) {
            Selected = adjustments.SelectedDefinition == Adjustment;
        }

        /// <summary>
        /// On selection the owner is pointed at this Adjustment, and the nudging use counts for
        /// this item and for QuickButtonsAll are each incremented by one. On deselection the
        /// owner's selection is cleared only if it still refers to this Adjustment, so that
        /// deselecting one button cannot wipe another button's selection. Without an owner, only
        /// the local flag changes.
        /// </summary>
        public bool Selected {
            get { return selected; }
            set {
                if (selected != value) {
                    if (AdjustmentOwner != null)
                        if (value) {
                            AdjustmentOwner.SelectedDefinition = Adjustment;
                            if (selected != value)
                            {
                                NudgingManager.IncrementUseCount((NudgeItem)Adjustment.NudgeItem);
                                NudgingManager.IncrementUseCount(NudgeItem.QuickButtonsAll);
                            }
                        }
                        else if (AdjustmentOwner.SelectedDefinition == Adjustment)
                            AdjustmentOwner.SelectedDefinition = null;
                    selected = value;
                    RaisePropertyChanged("Selected");
                }
            }
        }
        public PelnoDor SelectedColor {
            get { return selectedColor; }
            set { if (selectedColor != value) { selectedColor = value; RaisePropertyChanged("SelectedColor"); } }
        }

        public PelnoDor NormalColor {
            get { return normalColor; }
            set { if (normalColor != value) { normalColor = value; RaisePropertyChanged("NormalColor"); } }
        }

        public PelnoDor HighlightedColor {
            get { return highlightedColor; }
            set { if (highlightedColor != value) { highlightedColor = value; RaisePropertyChanged("HighlightedColor"); } }
        }

        public bool Enabled {
            get { return enabled; }
            set {
                if (enabled != value) {
                    enabled = value;
                    RaisePropertyChanged("Enabled");
                }
            }
        }

        /// <summary>
        /// The card passed in receives every tap. enabled starts true directly, without a change
        /// notification.
        /// </summary>
        internal SmartButtonViewModel(CardViewModel owner) {
            this.owner = owner;
            OnSelect = new MvxCommand(SelectButton);
            enabled = true;

            NudgingManager = Mvx.GetSingleton<NudgingManager>();
        }

        public void Connected() {
            TitleColor = SharedThemeManager.DarkTheme.Background3;
            SelectedColor = SharedThemeManager.DarkTheme.Brand;
            Enabled = true;
        }

        /// <summary>
        /// Muted and Disabled currently set identical colors and both disable the button.
        /// </summary>
        public void Muted() {
            TitleColor = SharedThemeManager.DarkTheme.Background;
            SelectedColor = SharedThemeManager.DarkTheme.Element;
            Enabled = false;
        }

        public void Disabled() {
            TitleColor = SharedThemeManager.DarkTheme.Background;
            SelectedColor = SharedThemeManager.DarkTheme.Element;
            Enabled = false;
        }

        /// <summary>
        /// Does not change Selected itself; the card decides what a tap means.
        /// </summary>
        void SelectButton() {
            owner.SmartButtonClicked(this);
        }
    }

}
