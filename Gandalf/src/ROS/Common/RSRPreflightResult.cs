/*
 * Flags enum, so results can be combined: HearingHasChanged|HearingAidsDoNotFit equals 5, and None
 * is 0.
 */
using System;

namespace Gandalf.ROS.Common
{
    [Flags]
    public enum RSRPreflightResult
    {
        None = 0,
        HearingHasChanged = 1,
        HearingAidsAreFaulty = 2,
        HearingAidsDoNotFit = 4
    }
}
