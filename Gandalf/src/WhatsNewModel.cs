/*
 * Result of GetWhatsNewUseCase: the filtered items and the show and force flags.
 */
namespace Gandalf
{
    public class WhatsNewModel
    {
        public bool ForceWhatsNew { get; set; }
        public WhatsNewItemModel[] WhatsNewItems { get; set; }
        public bool ShowWhatsNew { get; set; }
    }
}
