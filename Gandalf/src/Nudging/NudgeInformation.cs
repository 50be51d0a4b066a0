/*
 * Holds one nudge tip's data (its key, image, start day, target item and group) together with
 * flags for whether it was shown, skipped or configured. Setting Shown to a different value raises
 * ShownComplete, so listeners hear of both showing and un-showing, while setting the same value
 * raises nothing. Two methods sort the target NudgeItem into top-carousel program nudges or
 * quick-button nudges.
 */
using Gandalf.Classes;
using Newtonsoft.Json;
using System;
using System.Resources;
using Common;

namespace Gandalf.Nudging
{
    public class NudgeInformation : Classes.ICacheItem
    {
        public event EventHandler ShownComplete;

        /// <summary>
        /// Backing field for Shown, starting false so the first set to true raises the event.
        /// </summary>
        private bool shown = false;

        private void OnShownComplete()
        {
            ShownComplete.Raise(this, EventArgs.Empty);
        }

        public bool IsNew { get; set; }
        public string NudgeKeyHeader { get; set; }
        public string NudgeKey { get; set; }

        public string NudgeImage { get; set; }
        public TipType TipType { get; set; }
        public NudgeItem NudgeItem { get; set; }
        public int StartDay { get; set; }
        public int EnvironmentID { get; set; }
        public int Satisfy { get; set; }
        public int UseCountBeforeSkip { get; set; }
        public GuidingTipGroup GuidingTipGroup { get; set; }
        public bool Shown
        {
            get
            {
                return this.shown;
            }
            set
            {
                if (value != shown)
                {
                    shown = value;
                    OnShownComplete();
                }
            }
        }
        public bool Skipped { get; set; }
        public bool Configured { get; set; }

        public bool IsTopCarouselNudge()
        {
            // The negated chain is true when NudgeItem is Restaurant, AllAround or Outdoor, and
            // the OR adds MusicProgram. For example, OutdoorProgram makes the chain false, its
            // negation true, and the method returns true.
            if (!(NudgeItem != NudgeItem.RestaurantProgram 
                && NudgeItem != NudgeItem.AllAroundProgram 
                && NudgeItem != NudgeItem.OutdoorProgram)
                || NudgeItem == NudgeItem.MusicProgram)
            {
                return true;
            }

            return false;
        }

        public bool IsQuickButtonNudge()
        {
            // Same pattern: any of the six listed quick-button values, plus QuickButtonNoiseFilter
            // through the OR, returns true.
            if (!(NudgeItem != NudgeItem.QuickButtonsAll
                && NudgeItem != NudgeItem.QuickButtonNoiseFilterWind 
                && NudgeItem != NudgeItem.QuickButtonSpeechFocus 
                && NudgeItem != NudgeItem.QuickButtonHearEveryone 
                && NudgeItem != NudgeItem.QuickButtonSpeechClarity
                && NudgeItem != NudgeItem.QuickButtonTrebleAndBass)
                || NudgeItem == NudgeItem.QuickButtonNoiseFilter)
            {
                return true;
            }

            return false;
        }

        public int UsedCount
        {
            get; set;
        }

        public bool ShowFromArchive { get; set; }
    }
}
