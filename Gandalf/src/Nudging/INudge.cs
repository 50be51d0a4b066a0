/*
 * Declares nudging steps: initialise, set the message, handle got-it or no-thanks, and increment
 * an item's use count.
 */
namespace Gandalf.Nudging
{
    public interface INudge
    {
        NudgeInformation NudgeMessage { get; set; }

        void InitNudging();

        void SetNudgeMessage();

        void NudginghandleGotIt(NudgeInformation nudgemessage);

        void NudginghandleNoThanks();

        void IncrementNudgeUsecount(int nudgeItem);
    }
}
