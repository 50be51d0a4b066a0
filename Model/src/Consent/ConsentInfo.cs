/*
 * Holds one consent as shown and recorded: its origin, whether consent and analytics were given,
 * its dates, the HTML body and footer, the cloud status and the checkbox steps. Checkboxes starts
 * as an empty list and can be filled but not replaced from outside.
 */
using ReSound.XPlatform.CloudCommonData;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ReSound.XPlatform.BleIdentifier;
using Common;

namespace Model.Consent
{
    public class ConsentInfo
    {
        public string ConsentId { get; set; }
        public ConsentOrigin Origin { get; set; }
        public bool IsConsentGiven { get; set; }
        public bool IsAnalyticsGiven { get; set; }
        public DateTimeOffset Date { get; set; }
        public DateTimeOffset ExpirationDate { get; set; }
        public string BodyHtml { get; set; }
        public string FooterHtml { get; set; }
        public List<ConsentCheckboxInfo> Checkboxes { get; private set; } = new List<ConsentCheckboxInfo>();
        public ReSound.XPlatform.CloudCommonData.ConsentStatus Status { get; set; }
        public bool IsNewVersionAvailable { get; set; }
    }
}
