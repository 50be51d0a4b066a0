/*
 * Lists the image parts of an intro logo in the order added, each paired with a spacing width, for
 * a view to read from SoundbarElements.
 */
using System.Collections.Generic;
using Common;

namespace Gandalf.ViewModels.Welcome
{
    public class CyvezoWelcomeViewModel
    {
        public readonly List<SoundbarElementViewModel> SoundbarElements = new List<SoundbarElementViewModel>();

        public CyvezoWelcomeViewModel()
        {
            // Parts are added from part6 down to part1, then the whole logo with width 0; the list
            // order is this call order.
            AddSoundbarElement("logo_intro_part6", (float)17.5);
            AddSoundbarElement("logo_intro_part5", (float)17.5);
            AddSoundbarElement("logo_intro_part4", (float)15);
            AddSoundbarElement("logo_intro_part3", (float)14.5);
            AddSoundbarElement("logo_intro_part2", (float)13);
            AddSoundbarElement("logo_intro_part1", (float)10.5);
            AddSoundbarElement("logo_intro", 0);
        }

        private void AddSoundbarElement(string imageName, float spaceWidth)
        {
            SoundbarElements.Add(new SoundbarElementViewModel() { ImageName = imageName, SpaceWidth = spaceWidth });
        }
    }

    public class SoundbarElementViewModel
    {
        public string ImageName { get; set; }
        public float SpaceWidth { get; set; }
    }
}
