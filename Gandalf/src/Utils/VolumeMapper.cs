using Gandalf.ViewModels;
using MvvmCross.Platform;


namespace Gandalf.Utils
{
    /// <summary>
    /// Both mappings use 12 steps starting at 1; the cast truncates toward zero.
    /// </summary>
    public static class VolumeMapper {
        /// <summary>
        /// Retorna o valor do volume para a UI [1,13]
        /// </summary>
        /// <param name="sliderVolumeValue">Valor de volume no slider [0,1]</param>
        /// <returns>O valor do volume [1,13]</returns>
        public static int FromSliderToUi(float sliderVolumeValue)
        {
            // Example: 0 gives 1, 0.5 gives 7, 1 gives 13. Values outside [0,1] fall outside
            // [1,13].
            return (int)(1f + 12f * sliderVolumeValue);
        }

        /// <summary>
        /// Retorna o valor do volume para a UI [1,13]
        /// </summary>
        /// <param name="VolumeValue">Valor de volume [0 , 255]</param>
        /// <returns>O valor do volume [1,13]</returns>
        public static int FromVolumeToUi(int VolumeValue) {

            float vol = VolumeValue / 255f; // volume de 0 a 1
            // Example: 128 gives 128/255*12 = 6.02, truncated to 6, plus 1 = 7. Only 255 reaches
            // 13.
            var volume = ((int)(vol * 12f)) + 1;

            return volume;
        }
    }
}
