namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Marks an option grid whatever its value type; the members of OptionGridViewModel all carry
    /// that type, so none stands here.
    /// </summary>
    public interface IOptionGridViewModel
    {
    }
}
