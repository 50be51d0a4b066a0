/*
 * Records through the repository that What's New was shown for the current app build, so
 * GetWhatsNewUseCase stops showing it for that build.
 */
using Gandalf.Classes;

namespace Gandalf
{
    public class RegisterShownWhatsNewScreenUseCase : IRegisterShownWhatsNewScreenUseCase
    {
        private readonly IWhatsNewRepository WhatsNewRepository;
        private readonly IAppInfo AppInfo;

        public RegisterShownWhatsNewScreenUseCase(IWhatsNewRepository whatsNewRepository, IAppInfo appInfo)
        {
            WhatsNewRepository = whatsNewRepository;
            AppInfo = appInfo;
        }

        public void Execute()
        {
            WhatsNewRepository.AddWhatsNewVersion(AppInfo.AppVersionBuild);
        }
    }
}
