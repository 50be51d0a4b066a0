using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Common;
using Model;
using Gandalf.ViewModels;
using Gandalf.Migration;
using Gandalf.Managers.AIAssistantManager;

namespace Gandalf.Classes
{
    /// <summary>
    /// Enum which indicates which of the HI's ProgramSide the program has changed for
    /// </summary>
    [FlagsAttribute]
    public enum SideDidProgramChange
    {
        /// <summary>
        /// Implicit values are 0, 1 and 2, which work as flags; Left | Right is 3 and has no named
        /// member.
        /// </summary>
        None,
        Left,
        Right
    }
}

namespace Gandalf
{
    /// <summary>
    /// Program index enum.
    /// Note the same value as in UIProgramSide.
    /// </summary>
    public enum ProgramSide
    {
        /// <summary>
        /// Both is 0, so an unset ProgramSide means both sides. This is not a flags enum: Left |
        /// Right gives 3, not Both.
        /// </summary>
        Both = 0, // Note. Mixin
        Left = 1,
        Right = 2
    }

    /// <summary>
    /// The interface for manager of which programs are selectable depending on the hardware and software of the HearingInstrument.
    /// </summary>
    public interface IProgramManager
    {
        List<ProgramInformation> GetProgramInfoList { get; }

        int AvailableIndexRight { get; }

        int AvailableIndexLeft { get; }

        bool IsMixIn { get; }

        bool IsOnlyOneSideInMixIn { get; }

        bool IsFavorite(ProgramInformation pi);

        bool IsTSGEnabled(ProgramInformation pi);

        bool IsConnected(ProgramSide programSide);

        /// <summary>
        /// Omitting programSide checks both sides, as Both is the default.
        /// </summary>
        bool IsMuted(ProgramInformation pi, ProgramSide programSide = ProgramSide.Both);

        string GetProgramInformationName(ProgramInformation pi);

        event EventHandler ProgramSelectionChanged;

        event EventHandler AvailableProgramCollectionChanged;

        ObservableCollection<ProgramInformation> AvailableProgramDefinitions { get; }

        /// <summary>
        /// Gets the program from HI. NO locking.
        /// </summary>
        /// <returns>The program from HI.</returns>
        /// <param name="programIndex">Program index.</param>
        IProgram GetProgramFromHI(ProgramIndex programIndex);

        /// <summary>
        /// Takes an int, while GetCurrentSelectedProgramIndex returns a nullable ProgramIndex.
        /// </summary>
        bool IsIndexSelected(int newSelectedIndex);

        /// <summary>
        /// Nullable, so callers must handle the case with no value.
        /// </summary>
        ProgramIndex? GetCurrentSelectedProgramIndex();

        bool IsInAutoProgram { get; }

        bool IsHiInTwoDifferentPrograms();

        bool IsAutoProgram(ProgramInformation pi);

        ProgramInformation AvailableProgramInformationLeft { get; }

        ProgramInformation AvailableProgramInformationRight { get; }

        bool IsInDifferentAutoPrograms { get; }

        ProgramInformation GetProgramInformationForIndex(int index);

        bool IsOneOfHIInAutoProgram();

        bool IsInFavorite { get; }

        string ProgramName { get; }

        uint GetCurrentSelectedEnvironmentID();

        Favorite Favorite { get; }

        bool IsHIsConnected { get; }

        bool HasHIChangedFromFavorite();

        bool IsHiRightOnlyAutoProgram();

        bool IsHiLeftOnlyAutoProgram();

        bool CanSelectProgram { get; }

        bool IsProgramInformationSelected(ProgramInformation pi);

        bool IsProgramAutoProgram(ProgramInformation pi);

        bool IsProgramChangeOngoing { get; }

        ProgramInformation GetProgram(ProgramIndex programindex);

        MvxCommand StartDraggingCommand { get; }
        MvxCommand<int> CommonCenterPagedItemChangedCommand { get; }
        MvxCommand<ProgramInformation> TopCollectionViewItemClickCommand { get; }
        MvxCommand<ProgramInformation> UserActivityChangeProgramCommand { get; }
    }
}
