/*
 * Registers the two What's New use cases as lazily built singletons. Each is constructed on its
 * first resolve, taking its constructor dependencies from the container at that time.
 */
using MvvmCross.Core;
using MvvmCross.Platform;


namespace Gandalf
{
    public static class WhatsNewFeature
    {
        public static void Setup()
        {
            SetupData();
            SetupDomain();
        }

        private static void SetupDomain()
        {
            Mvx.LazyConstructAndRegisterSingleton<IGetWhatsNewUseCase>(() => Mvx.IocConstruct<GetWhatsNewUseCase>());
            Mvx.LazyConstructAndRegisterSingleton<IRegisterShownWhatsNewScreenUseCase>(() => Mvx.IocConstruct<RegisterShownWhatsNewScreenUseCase>());
        }

        private static void SetupData()
        {
        }
    }
}
