/*
 * Translates the RSR ear side, including Both, to the matching cloud ear side value.
 */
using System;
using Gandalf.ROS.Common;

namespace Gandalf
{
    public static class RSREarSideExtensions
    {
        public static Cloud.Earside ToCloudEarSide(this RsrEarside side)
        {
            switch (side)
            {
                case RsrEarside.Left:
                    return Cloud.Earside.Left;
                case RsrEarside.Right:
                    return Cloud.Earside.Right;
                case RsrEarside.Both:
                    return Cloud.Earside.Both;
                default:
                    // Any value outside Left, Right and Both throws IndexOutOfRangeException.
                    throw new IndexOutOfRangeException();
            }
        }
    }
}
