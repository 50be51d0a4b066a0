/*
 * Converts cloud consent models into ConsentInfo and maps cloud consent enums to app values.
 * ToConsentInfo first parses the optional-consent string into a map by id, copies the status
 * fields, then reads an XML consent package for body, footer and checkboxes. It applies opt-in
 * values to checkboxes whose ids match. Any exception inside the conversion is rethrown as an
 * ArgumentException wrapping the cause.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Model.Consent;
using ReSound.XPlatform.CloudCommonData;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Cloud
{
    public static class ConsentDataExtensions
    {
        public static ConsentInfo ToConsentInfo(this ConsentModel model)
        {
            if (model == null)
                return null;

            try
            {
                var optIn = new Dictionary<string, bool>();
                if (!string.IsNullOrWhiteSpace(model.OptionalConsents))
                {
                    // Example: "analytics=true,news=FALSE" gives analytics true and news false,
                    // because only a case-insensitive "true" counts as true. A repeated id keeps
                    // its last value, and a tag without '=' throws on parts[1], which the catch
                    // below wraps.
                    var tags = model.OptionalConsents.Split(',');
                    foreach (var tag in tags)
                    {
                        var parts = tag.Split('=');
                        optIn[parts[0]] = string.Compare("true", parts[1], StringComparison.OrdinalIgnoreCase) == 0;
                    }
                }

                var info = new ConsentInfo
                {
                    ConsentId = model.ConsentID,
                    IsConsentGiven =  model.Status == ConsentStatus.Accepted || model.Status == ConsentStatus.ActiveAccepted,
                    Date = model.AcceptedDate,
                    Origin = model.ConsentType.ToConsentOrigin(),
                    IsNewVersionAvailable = model.IsNewVersionAvailable,
                    ExpirationDate = model.ExpirationDate,
                    Status = model.Status
                };
                // Without a package the result carries status data only, with no HTML and no
                // checkboxes.
                if (model.ConsentPackage == null)
                    return info;

                var doc = XDocument.Parse(model.ConsentPackage);
                // Element on the document returns the root only when it is named "consent"; any
                // other root gives null.
                var consent = doc.Element("consent");

                if (consent == null)
                    throw new ArgumentException("Root element is missing or incorrect");

                info.BodyHtml = consent.Element("body")?.Value;
                info.FooterHtml = consent.Element("footer")?.Value;

                // Descendants finds checkbox elements at any depth under the root, in document
                // order.
                var checkboxes = consent.Descendants("checkbox");
                foreach (var checkbox in checkboxes)
                {
                    var isRequiredAttr = checkbox.Attribute("required");
                    // Required only when the attribute exists and equals "true" ignoring case; a
                    // missing attribute means optional.
                    var isRequired = isRequiredAttr != null && StringComparer.OrdinalIgnoreCase.Compare(isRequiredAttr.Value, "true") == 0;
                    var id = checkbox.Attribute("id")?.Value;
                    var title = checkbox.Attribute("title")?.Value;

                    var item = new ConsentCheckboxInfo
                    {
                        IsRequired = isRequired,
                        Id = id,
                        HeaderHtml = checkbox.Element("header")?.Value,
                        ContentHtml = checkbox.Element("content")?.Value,
                        FooterHtml = checkbox.Element("footer")?.Value,
                        Title = title
                    };

                    bool value;
                    // When several checkboxes match opt-in entries, IsAnalyticsGiven ends with the
                    // value of the last one. A checkbox without an id makes TryGetValue throw on
                    // the null key, which is then wrapped below.
                    if (optIn.TryGetValue(item.Id, out value))
                    {
                        item.IsChecked = value;
                        info.IsAnalyticsGiven = value;
                    }

                    info.Checkboxes.Add(item);
                }

                return info;
            }
            catch (Exception e)
            {
                throw new ArgumentException("Consent Xml data was invalid", e);
            }
        }


        public static ConsentOrigin ToConsentOrigin(this ConsentTypes cloudConsentType)
        {
            // Only these three cloud consent types have an origin; any other value throws.
            switch (cloudConsentType)
            {
                case ConsentTypes.AppConsentResult:
                    return ConsentOrigin.App;
                case ConsentTypes.ImportedFittingResult:
                    return ConsentOrigin.ImportedFittingResult;
                case ConsentTypes.FittingResult:
                    return ConsentOrigin.FittedHearingInstrument;
                default:
                    throw new ArgumentOutOfRangeException("cloudConsentType", cloudConsentType, "The value cannot be translated to a valid ConsentOrigin");
            }
        }

        public static ConsentStatus ToConsentStatus(this ConsentResult consentResult)
        {
            // All four accepted variants collapse to Accepted, and only the no-action variant
            // becomes ActiveAccepted. The redirect and paired-before-publish cases fall to
            // Undefined along with Undefined and NotApplicable.
            switch (consentResult)
            {
                case ConsentResult.AcceptAnalyticsOff:
                case ConsentResult.Accept:
                case ConsentResult.AcceptedNewVersionAvailable:
                case ConsentResult.AcceptedAndNewVersionAvailable:
                    return ConsentStatus.Accepted;

                case ConsentResult.AcceptedNewVersionAvailableNoAction:
                    return ConsentStatus.ActiveAccepted;

                case ConsentResult.Revoke:
                    return ConsentStatus.Revoked;

                case ConsentResult.NotAccepted:
                    return ConsentStatus.Rejected;

                case ConsentResult.Undefined:
                case ConsentResult.NotApplicable:
                case ConsentResult.DisplayRedirectToConsentText:
                case ConsentResult.DevicePairedBeforePublishedNewConsentTextBeforeOptInWasPresented:
                    return ConsentStatus.Undefined;

                default:
                    throw new ArgumentOutOfRangeException("consentResult", consentResult, "The value cannot be translated to a valid ConsentStatus");
            }
        }
    }
}
