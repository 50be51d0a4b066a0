/*
 * Declares use cases that get the what's-new content and record it as shown, over a repository
 * that reads data and adds an app build version.
 */
namespace Gandalf
{
    public interface IGetWhatsNewUseCase
    {
        WhatsNewModel Execute();
    }

    public interface IRegisterShownWhatsNewScreenUseCase
    {
        void Execute();
    }

    public interface IWhatsNewRepository
    {
        WhatsNewData Get();
        void AddWhatsNewVersion(string appVersionBuild);
    }
}
