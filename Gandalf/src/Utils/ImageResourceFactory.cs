/*
 * Maps an environment id to one icon resource name, taken from the first program info with that
 * EnvironmentId in the IProgramManager singleton.
 */
using System.Linq;
using Gandalf.ViewModels;
using MvvmCross.Platform;


namespace Gandalf.Utils {

    public static class ImageResourceFactory {

        /// <summary>
        /// Retorna a imagem da envId especificada
        /// </summary>
        /// <param name="envId">Id do ambiente</param>
        /// <param name="size">Tamanho da imagem</param>
        /// <returns>O nome da imagem</returns>
        public static string ImageFromEnvironmentID(uint envId, IconSize? size)
        {
            var pm = Mvx.GetSingleton<IProgramManager>();
            var progs = pm.GetProgramInfoList;
            var prg = progs.FirstOrDefault(s => s.EnvironmentId == envId);
            
            // An unknown id yields an empty string rather than null.
            if (prg == null) return string.Empty;

            // A null size, or a size not listed below, matches no case and falls through to the
            // empty string. For example, envId 3 with size null returns an empty string even when
            // program 3 exists.
            switch (size)
            {
                case IconSize.Icon: return prg.Icon;
                case IconSize.IconBackground: return prg.IconBackground;
                case IconSize.IconDisabled: return prg.IconDisabled;
                case IconSize.IconLarge: return prg.IconLarge;
                case IconSize.IconLargeSelected: return prg.IconLargeSelected;
                case IconSize.IconMuted: return prg.IconMuted;
                case IconSize.IconSelected: return prg.IconSelected;
                case IconSize.IconSmall: return prg.IconSmall;
                case IconSize.IconVerySmall: return prg.IconVerySmall;
                case IconSize.IconExtraSmall: return prg.IconExtraSmall;
            }

            return string.Empty;
        }
    }
}
