/*
 * Maps the model's hearing instrument side to the cloud ear side, one to one for Left and Right.
 */
using System;

namespace Gandalf
{
    public static class HearingInstrumentSideExtensions
    {
        public static Cloud.Earside ToEarSide(this Model.HearingInstrumentSide side)
        {
            switch (side)
            {
                case Model.HearingInstrumentSide.Left:
                    return Cloud.Earside.Left;

                case Model.HearingInstrumentSide.Right:
                    return Cloud.Earside.Right;

                // Any other value, such as an undefined cast, throws rather than guessing a side.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
