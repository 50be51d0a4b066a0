/*
 * Extends the shared button view model with an amplitude value and an amplitude icon name. Each
 * setter raises a change notification through SetProperty only when the value actually differs.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.FineTuning
{
    public class TSGAmplitudeButtonViewModel : TSGButtonViewModel
    {
        private float amplitude;
        public float Amplitude
        {
            get => amplitude;
            set => SetProperty(ref amplitude, value);
        }


        private string amplitudeIconName;
        public string AmplitudeIconName
        {
            get => amplitudeIconName;
            set => SetProperty(ref amplitudeIconName, value);
        }

    }
}
