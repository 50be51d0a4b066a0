/*
 * Orders connection states from none, through partial, to full, as zero to two.
 */
using Common;
using Model;

namespace Gandalf.Managers.HearingSystemManager
{
    public enum HearingSystemConnectedState
    {
        Disconnected = 0,
        PartialConnected = 1,
        FullConnected = 2
    }
}
