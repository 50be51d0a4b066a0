/*
 * Coordinates program changes reported by the left and right hearing instruments so that
 * ProgramManager.OnProgramSelectionChanged is called once with the combined sides. The state lives
 * in static members shared by all instances. ProgramChangeState holds the current singleton state,
 * HiSideChanged accumulates the reporting sides as flags, and the manager is replaced on each
 * transition. The idle state either reports at once or moves to the waiting state, which starts a
 * 2500 ms timer. While waiting, a repeat from an already recorded side restarts the timer, a new
 * side reports immediately, and timer expiry reports and returns to idle.
 */
using Common;
using Model;
using MvvmCross.Core.ViewModels;
using System.Collections.Generic;
using System;

namespace Gandalf.Classes
{
    public class ProgramState
    {
        public static SideDidProgramChange HiSideChanged { get; set; }
        public static IProgramState ProgramChangeState;
        private static ProgramManager _programManager;

        /// <summary>
        /// Constructing an instance replaces the shared manager and puts the shared state back to
        /// idle for every user.
        /// </summary>
        public ProgramState(ProgramManager model)
        {
            _programManager = model;
            ProgramChangeState = ProgramStateIdle.Instance;
        }

        public bool IsProgramStateInIdle()
        {
            return ProgramChangeState == ProgramStateIdle.Instance;
        }

        public class ProgramStateIdle : IProgramState
        {
            public static readonly ProgramStateIdle Instance = new ProgramStateIdle();

            /// <summary>
            /// Per-side flag that lets the next change from that side bypass the wait.
            /// ResetStateMachine sets both flags, and an immediate report clears the reporting
            /// side's flag.
            /// </summary>
            private Dictionary<HearingInstrumentSide, bool> PassThrough = new Dictionary<HearingInstrumentSide, bool>();

            private ProgramStateIdle()
            {
                PassThrough[HearingInstrumentSide.Left] = false;
                PassThrough[HearingInstrumentSide.Right] = false;
            }

            public void TransitionToNextState(ProgramManager manager, HearingInstrumentSide side)
            {
                _programManager = manager;

                IHearingInstrument HiOtherSide;
                IHearingInstrument HiCurrentSide;

                // For a Left report, HiCurrentSide is the manager's hiRight and HiOtherSide its
                // hiLeft, and the reverse for Right.
                if (side is HearingInstrumentSide.Left)
                {
                    HiCurrentSide = _programManager.hiRight;
                    HiOtherSide = _programManager.hiLeft;
                }
                else
                {
                    HiCurrentSide = _programManager.hiLeft;
                    HiOtherSide = _programManager.hiRight;
                }

                // When HiOtherSide is Paired, the report is dropped: no side flag is added and the
                // state is not changed.
                if (HiOtherSide.State == HearingInstrumentState.Paired)
                {
                    return;
                }

                HiSideChanged |= GetProgramChangingSide(side);

                var hearingSystemConfig = _programManager.hearingSystem.GetHearingSystemConfiguration();

                // The wait is skipped when HiCurrentSide is Paired or when this side has a pending
                // pass-through.
                var statesToSkipWaitState = 
                    HiCurrentSide.State is HearingInstrumentState.Paired ||
                    HiCurrentSide.State is HearingInstrumentState.Paired ||
                    PassThrough[side];

                // AirRoss and AirTechNV configurations also report immediately. For example, a
                // Left change with PassThrough[Left] set and no pending sides reports Left at
                // once, clears the flags and stays idle.
                if (statesToSkipWaitState || hearingSystemConfig is HearingSystemConfiguration.AirRoss || hearingSystemConfig is HearingSystemConfiguration.AirTechNV)
                {
                    PassThrough[side] = false;
                    _programManager.OnProgramSelectionChanged(HiSideChanged);
                    HiSideChanged = SideDidProgramChange.None;
                    ProgramChangeState = Instance;
                }
                else
                {
                    // Accept with the idle state starts the 2500 ms timer, and only then does the
                    // waiting state become current.
                    ProgramStateWaitingOnOther.Instance.Accept(this);
                    ProgramChangeState = ProgramStateWaitingOnOther.Instance;
                }
            }
            public void Accept(IProgramState previousState){}

            public void ResetStateMachine()
            {
                // This leaves the current state as the waiting state with both pass-through flags
                // set. The waiting state's own reset stops the timer and clears the sides before
                // calling this.
                ProgramChangeState = ProgramStateWaitingOnOther.Instance;
                
                PassThrough[HearingInstrumentSide.Left] = true;
                PassThrough[HearingInstrumentSide.Right] = true;
            }
        }

        public class ProgramStateWaitingOnOther : MvxViewModel, IProgramState
        {
            public static readonly ProgramStateWaitingOnOther Instance = new ProgramStateWaitingOnOther();
            /// <summary>
            /// Milliseconds to wait for the other instrument before reporting the collected sides.
            /// </summary>
            public const int ProgramChangeDelay = 2500;
            const int VolumeChangingDelay = 200;

            private Timer programChangingTimer = new Timer(TimeSpan.FromMilliseconds(ProgramChangeDelay));

            private ProgramStateWaitingOnOther()
            {
                programChangingTimer.timerExpired += ProgramChangingTimerExpired;
            }

            void ProgramChangingTimerExpired(object sender, EventArgs e)
            {
                // When the timer expires, the collected sides are reported and the machine returns
                // to idle.
                ProgramChangeState = ExecuteProgramChanged();
            }

            private IProgramState ExecuteProgramChanged()
            {
                _programManager.OnProgramSelectionChanged(HiSideChanged);
                HiSideChanged = SideDidProgramChange.None;
                ProgramStateIdle.Instance.Accept(this);
                return ProgramStateIdle.Instance;
            }

            public void TransitionToNextState(ProgramManager manager, HearingInstrumentSide side)
            {
                _programManager = manager;

                var sideChange = GetProgramChangingSide(side);

                // For example, after a Left change starts the wait, another Left change restarts
                // the 2500 ms timer. A Right change instead stops the timer and reports Left and
                // Right together at once.
                if (ProgramChangeState == this && (HiSideChanged & sideChange) == sideChange)
                {
                    programChangingTimer.Restart();
                    ProgramChangeState = Instance;
                }
                else
                {
                    programChangingTimer.StopTimer();
                    HiSideChanged |= sideChange;
                    ProgramChangeState = ExecuteProgramChanged();
                }
            }

            public void Accept(IProgramState previousState)
            {
                // Only entry from idle starts the timer; restarts go through
                // TransitionToNextState.
                if (previousState == ProgramStateIdle.Instance)
                {
                    programChangingTimer.StartTimer();
                }
            }

            public void ResetStateMachine()
            {
                HiSideChanged = SideDidProgramChange.None;
                programChangingTimer.StopTimer();
                ProgramStateIdle.Instance.ResetStateMachine();
            }
        }

        public static SideDidProgramChange GetProgramChangingSide(HearingInstrumentSide side)
        {
            return side is HearingInstrumentSide.Left ? SideDidProgramChange.Left : SideDidProgramChange.Right;
        }
    }
}
