namespace Gandalf.ViewModels
{
    /// <summary>
    /// Tab indexes of MainViewModel.SelectedIndex. The Home tab comes first and shows the features
    /// while its program overview is hidden.
    /// </summary>
    public enum HomeTabIndexEnum
    {
        FeatureTab = 0
    }
}
