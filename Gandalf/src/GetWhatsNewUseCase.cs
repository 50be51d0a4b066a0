/*
 * Builds the What's New model from repository data. Items whose minimum OS version the device does
 * not meet are dropped. The screen is shown only when items remain and no saved version key
 * contains the current app build. On a fresh install, meaning no saved versions and no forcing,
 * the current build is recorded first, so the check that follows finds it and the screen stays
 * hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gandalf.Classes;
using Gandalf.Features.WhatsNew.Data;

namespace Gandalf
{
    public class GetWhatsNewUseCase : IGetWhatsNewUseCase
    {
        private readonly IWhatsNewRepository WhatsNewRepository;
        private readonly IAppInfo AppInfo;

        public GetWhatsNewUseCase(IWhatsNewRepository whatsNewRepository, IAppInfo appInfo)
        {
            WhatsNewRepository = whatsNewRepository;
            AppInfo = appInfo;
        }

        public WhatsNewModel Execute()
        {
            WhatsNewData dbWhatsNew = WhatsNewRepository.Get();

            DoNotShowWhatsNewForFreshInstall(dbWhatsNew);

            return MapToDomainModel(dbWhatsNew);
        }

        private void DoNotShowWhatsNewForFreshInstall(WhatsNewData whatsNewData)
        {
            if (whatsNewData.ForceWhatsNew)
                return;

            var savedVersions = whatsNewData.SavedVersions;
            if (savedVersions == null || savedVersions.Count == 0)
            {
                // With BaseWhatsNewRepository this also appends the key to the cached
                // SavedVersions, the same list that MapToDomainModel reads next.
                WhatsNewRepository.AddWhatsNewVersion(AppInfo.AppVersionBuild);
            }
        }

        private WhatsNewModel MapToDomainModel(WhatsNewData dbWhatsNew)
        {
            WhatsNewItemModel[] whatsNewItemModelList = 
                dbWhatsNew.WhatsNewItems
                .Where(FilterWhatsNewList)
                .Select(MapToModel)
                .ToArray();

            // Forcing is kept only if this is true, so an empty item list or an already seen build
            // turns forcing off.
            var filteredShowWhatsNew = ShowWhatsNew(dbWhatsNew.SavedVersions, whatsNewItemModelList);

            return new WhatsNewModel
            {
                ForceWhatsNew = dbWhatsNew.ForceWhatsNew && filteredShowWhatsNew,
                ShowWhatsNew = filteredShowWhatsNew,
                WhatsNewItems = whatsNewItemModelList
            };
        }

        private bool ShowWhatsNew(List<string> savedVersions, WhatsNewItemModel[] whatsNewItemModelList)
        {
            if (whatsNewItemModelList.Length == 0)
                return false;

            // Matches by substring: a saved key made of the prefix plus ".4.2.1" contains build
            // "4.2.1".
            if (savedVersions?.FirstOrDefault(x => x.Contains(AppInfo.AppVersionBuild)) != null)
                return false;

                return true;
        }

        private bool FilterWhatsNewList(WhatsNewItemData whatsNewItemData)
        {
            int[] versionNumbers = whatsNewItemData.MinimumOSVersionSupport.ToVersionNumbers();

            // ToVersionNumbers returns either no elements or exactly two, so index 1 is safe once
            // the length is non-zero; a blank minimum version keeps the item.
            if (versionNumbers.Length != 0 && !AppInfo.DoesSystemSupportVersion(versionNumbers[0], versionNumbers[1]))
                return false;

            return true;
        }

        private WhatsNewItemModel MapToModel(WhatsNewItemData whatsNewItemData)
        {
            return new WhatsNewItemModel
            {
                HeaderResourceKey = whatsNewItemData.HeaderResource,
                BodyResourceKey = whatsNewItemData.BodyResource,
                Image = whatsNewItemData.Image,
                Movie = whatsNewItemData.Movie
            };
        }
    }
}
