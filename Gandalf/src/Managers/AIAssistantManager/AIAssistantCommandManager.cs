/*
 * Holds at most one pending assistant command per concrete command class and retries the pending
 * commands whenever a command is added, a hearing instrument raises PropertyChanged, or the
 * program selection changes. Adding a command of a class that is already pending replaces the
 * earlier one. On each retry, Execute runs on every pending command, and a command that reports
 * itself stale or executed is dropped. Instrument listeners move from the old hearing system to
 * the new one when the model switches systems.
 */
using System;
using System.Collections.Concurrent;
using Gandalf.Managers.VolumeManager;
using Model;

namespace Gandalf.Managers.AIAssistantManager
{
	public class AIAssistantCommandManager : IAIAssistantCommandManager
	{
		private readonly ConcurrentDictionary<Type, IAIAssistantCommand> _commands = new ConcurrentDictionary<Type, IAIAssistantCommand>();
		private readonly IHearingModel _hearingModel;
		private readonly IProgramManager _programManager;
		private readonly IVolumeManager _volumeManager;

		public AIAssistantCommandManager(IHearingModel hearingModel, IProgramManager programManager, IVolumeManager volumeManager)
		{
			if (hearingModel == null) throw new ArgumentNullException("hearingModel");
			if (programManager == null) throw new ArgumentNullException("programManager");
			if (volumeManager == null) throw new ArgumentNullException("volumeManager");

			_hearingModel = hearingModel;
			_programManager = programManager;
			_volumeManager = volumeManager;

			hearingModel.HearingSystemChanged += HearingModel_HearingSystemChanged;
			// Instruments of the system present at construction are hooked here; later systems are
			// hooked through HearingSystemChanged.
			RegisterHearingsystem(hearingModel.CurrentHearingSystem);

			_programManager.ProgramSelectionChanged += ProgramManager_ProgramSelectionChanged;
		}

		public void AddCommand(IAIAssistantCommand command)
		{
			// The key is the runtime class, so a second mute command overwrites a pending mute
			// command. The immediate Execute may remove the new command at once if it finishes on
			// the first try.
			_commands.AddOrUpdate(command.GetType(), t => command, (t, c) => command);
			Execute();
		}
		
		public IAIAssistantCommand AddCommandChangeProgram(ushort programIndex, string programName, int? favoriteId)
		{
			var newCommand = new AIAssistantCommandChangeProgram(_hearingModel, _programManager, programIndex, programName, favoriteId);
			AddCommand(newCommand);
			return newCommand;
		}
		
		public IAIAssistantCommand AddCommandMute(bool mute)
		{
			var newCommand = new AIAssistantCommandMute(_hearingModel, _volumeManager, mute);
			AddCommand(newCommand);
			return newCommand;
		}

		private void HearingModel_HearingSystemChanged(object sender, HearingSystemChangedEventArgs e)
		{
			UnregisterHearingsystem(e.OldSystem);
			RegisterHearingsystem(e.NewSystem);
		}
		
		private void HearingInstrument_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			Execute();
		}

		private void ProgramManager_ProgramSelectionChanged(object sender, EventArgs e)
		{
			Execute();
		}

		private void RegisterHearingsystem(IHearingSystem hearingSystem)
		{
			foreach (var hi in hearingSystem.HearingInstruments)
				hi.PropertyChanged += HearingInstrument_PropertyChanged;
		}

		private void UnregisterHearingsystem(IHearingSystem hearingSystem)
		{
			foreach (var hi in hearingSystem.HearingInstruments)
				hi.PropertyChanged -= HearingInstrument_PropertyChanged;
		}

		private void Execute()
		{
			// Keys is a snapshot, so removing entries inside the loop is allowed, and TryGetValue
			// skips entries that were removed in the meantime.
			foreach (var type in _commands.Keys)
			{
				IAIAssistantCommand command;
				if (_commands.TryGetValue(type, out command))
				{
					command.Execute();
					// A command that is neither stale nor executed stays pending until the next
					// trigger.
					if (command.IsStale || command.IsExecuted)
					{
						_commands.TryRemove(type, out command);
					}
				}
			}
		}
	}
	public class AIShortcut
	{
		public string Phrase { get; set; }
	}
}
