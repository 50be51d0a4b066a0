/*
 * Builds the device payloads sent to the cloud service. ToMobileDevice copies fields straight from
 * an IDeviceInfo, while ToMobileDeviceWithHI reads the same fields through an
 * AppRegistrationInfo's DeviceInfo, adds package, version, platform and language, and attaches
 * converted hearing instrument models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ReSound.XPlatform.CloudAgentMobile.Models;

namespace Cloud
{
    public static class AppRegistrationInfoExtensions
    {
        /// <summary>
        /// No package id, app version, platform or language is set here, unlike in
        /// ToMobileDeviceWithHI.
        /// </summary>
        public static MobileDevice ToMobileDevice(this IDeviceInfo info, string id)
        {
            return new MobileDevice()
            {
                DeviceType = info.DeviceType.ToString(),
                PNSHandle = info.PNSHandle,
                OSVersion = info.OSVersion,
                DeviceID = id,
                Manufacturer = info.Manufacturer,
                Model = info.Model
            };
        }

        /// <summary>
        /// The instruments come from his, not from info, so callers choose which aids are reported;
        /// null entries are dropped.
        /// </summary>
        public static MobileDeviceWithHearingInstruments ToMobileDeviceWithHI(this AppRegistrationInfo info, string id,
            IEnumerable<HearingInstrumentInfo> his)
        {
            // A null info or info.DeviceInfo throws NullReferenceException at this point.
            var t = new MobileDeviceWithHearingInstruments
            {
                DeviceType = info.DeviceInfo.DeviceType.ToString(),
                PNSHandle = info.DeviceInfo.PNSHandle,
                OSVersion = info.DeviceInfo.OSVersion,
                DeviceID = id,
                Manufacturer = info.DeviceInfo.Manufacturer,
                Model = info.DeviceInfo.Model,
                PackageId = info.DeviceInfo.AppPackageName,
                AppVersion = info.DeviceInfo.AppVersion
            };
            Platform platform;
            // Manufacturer text that is not a Platform name, null included, falls back to
            // Platform.Undefined instead of failing.
            if (Enum.TryParse(info.DeviceInfo.Manufacturer, out platform))
                t.Platform = platform;
            else
                t.Platform = Platform.Undefined;

            t.Language = info.DeviceInfo.UILanguage;

            // Each aid goes through ToHIDataModel, which throws for an ear side other than Left or
            // Right, so one such aid fails the whole conversion.
            t.HearingInstruments =
                his.Where(x => x != null)
                    .Select(x => x.ToHIDataModel())
                    .ToList();
            return t;
        }
    }
}
