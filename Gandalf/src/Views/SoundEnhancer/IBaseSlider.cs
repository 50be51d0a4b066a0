namespace Gandalf.Views.SoundEnhancer
{
    /// <summary>
    /// The slider of a sound-enhancer animation control, as the view supplies it; no caller here
    /// needs its members.
    /// </summary>
    public interface IBaseSlider
    {
    }
}
