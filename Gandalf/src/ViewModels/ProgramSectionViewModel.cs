/*
 * Builds one themed section of program items for display. The constructor prepares an empty list
 * and header and takes the shared ProgramManager from the MvvmCross container. ReflectSection
 * rebuilds the list from the manager's available program definitions that pass a caller's query.
 * SetupColors then pushes the section's color style into each existing item and styles the header,
 * while items created later get the current ColorStyle when they are built.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Gandalf.Home.Program;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using System;

namespace Gandalf.ViewModels
{
    public class ProgramSectionViewModel : ThemedMvxViewModel
    {
        readonly ProgramManager ProgramManager;

        public LabelViewModel Header { get; set; }

        public ObservableCollection<ProgramItemViewModel> Programs { get; set; }

        public IMvxCommand SelectProgramItemCommand { get; set; }

        public ProgramSectionViewModel()
        {
            Programs = new ObservableCollection<ProgramItemViewModel>();
            Header = new LabelViewModel();
            ProgramManager = Mvx.GetSingleton<ProgramManager>();
        }

        internal override void SetupColors()
        {
            base.SetupColors();

            // Only items already in Programs are restyled here, so a later ReflectSection relies
            // on CreateBaseItemViewModel to copy the style into new items.
            foreach (var item in Programs)
            {
                item.ColorStyle = ColorStyle;
            }

            Header.FontStyle = Theme.FontStyles.CaptionHeaderLeft;
            Header.NormalColor = Theme.Element;
        }

        /// <summary>
        /// Loads the program list, filtered with the supplied query.
        /// </summary>
        public void ReflectSection(Func<ProgramInformation, bool> query, bool isInEditMode)
        {
            // Clearing first makes each call replace the list rather than append to it; observers
            // see a reset and then one add per matching definition.
            Programs.Clear();

            // The query runs lazily inside the loop, once per available definition, and only
            // definitions for which it returns true become items.
            var programs = ProgramManager.AvailableProgramDefinitions.Where(query);
            foreach (var information in programs)
            {
                Programs.Add(CreateBaseItemViewModel(information, isInEditMode));
            }
        }

        private ProgramItemViewModel CreateBaseItemViewModel(ProgramInformation program, bool isInEditMode)
        {
            var viewModel = new ProgramItemViewModel(ColorStyle);
            viewModel.ColorStyle = ColorStyle;
            viewModel.ReflectBasedOnProgram(program);

            // In edit mode the enabled-state step is skipped, so the item keeps whatever state
            // ReflectBasedOnProgram gave it.
            if (!isInEditMode)
                viewModel.ReflectEnabledState();

            return viewModel;
        }
    }
}
