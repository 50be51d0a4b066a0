using ReSound.XPlatform.CloudCommonData;
using System.ComponentModel.DataAnnotations;
using ReSound.XPlatform.BleIdentifier;
using Common;

namespace Model.Consent
{
    /// <summary>
    /// One consent step. StepIndex orders the steps, and IsChecked null means the user has not
    /// answered yet.
    /// </summary>
    public class ConsentCheckboxInfo
    {
        public string Id { get; set; }

        /// <summary>
        /// Text html content to show in the view. 
        /// We support realed divs for now (and we should not use <b> and other old school tags
        /// </summary>
        public string HeaderHtml { get; set; }
        public string ContentHtml { get; set; }
        public string FooterHtml { get; set; }
        public bool IsRequired { get; set; }
        public bool? IsChecked { get; set; }
        public string Title { get; set; }
        public ConsentStepState StepState { get; set; }
        public int StepIndex { get; set; }
    }
}
