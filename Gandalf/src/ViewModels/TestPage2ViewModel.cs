/*
 * Presents a demo-mode test page that lets the user pick a hearing program per side, or on both
 * sides at once, and switch programs on and off. The view model takes the current hearing system
 * from a singleton model, caches its left and right instruments and listens to their property
 * changes. Any change to state, selection or available programs rebuilds the ten-row ProgramsList
 * and re-raises every bound property. Selection commands go through SetSelectedProgramIndex, which
 * honours the E2E flag, and availability toggles write the same value to every instrument. When
 * the model switches hearing systems the view model detaches from the old one and attaches to the
 * new; Dispose undoes these subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Common;
using Gandalf.ViewModels.TestPage;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

namespace Gandalf.ViewModels
{
	public class TestPage2ViewModel : MvxViewModel, IDisposable
	{
		/// <summary>
		/// Looked up once in the constructor from the MvvmCross singleton registry and kept for the
		/// view model's lifetime; DemoMode and the system-changed event both come from it.
		/// </summary>
		private IHearingModel hearingModel;
		/// <summary>
		/// Replaced, together with hiLeft and hiRight, each time the model reports a new current
		/// system. Every getter below reads through these fields, so AttachToHearingSystem must
		/// have run before any of them is read.
		/// </summary>
		private IHearingSystem hearingSystem;
		private IHearingInstrument hiLeft;
		private IHearingInstrument hiRight;

		/// <summary>
		/// When true, selection commands send the index to the hearing system as a whole; when
		/// false only the instrument of the pressed side is changed. Set in the constructor and
		/// flipped only by ToggleE2EProgramEnabled.
		/// </summary>
		private bool e2eProgramEnabled;

		/// <summary>
		/// Read through to the model on every get, so nothing here caches the mode; all per-side
		/// availability and selection properties below are false whenever it is off.
		/// </summary>
		public bool DemoMode { get { return hearingModel.DemoMode; } }

		public bool HIStateConnectedLeft { get { return hiLeft.State == HearingInstrumentState.Connected; } }
		public bool HIStateConnectedRight { get { return hiRight.State == HearingInstrumentState.Connected; } }

		public bool DemoModeHIConnectedLeft { get { return DemoMode && HIStateConnectedLeft; } }
		public bool DemoModeHIConnectedRight { get { return DemoMode && HIStateConnectedRight; } }

		#region For Individual Panel On/Off Switch Mode Column Button
		// P1
		// available
		public bool P1AvailableLeft { get { return DemoMode && HIStateConnectedLeft && IsProgramAvailable (ProgramIndex.First); } }

		/// <summary>
		/// Both sides ask IsProgramAvailable, which looks only at the instrument with the best
		/// available state, so left and right can differ only through their own connection. For
		/// example, with demo mode on, P1 available on the best instrument, left connected and
		/// right not, P1AvailableLeft is true and P1AvailableRight false.
		/// </summary>
		public bool P1AvailableRight { get { return DemoMode && HIStateConnectedRight && IsProgramAvailable (ProgramIndex.First); } }
		//selected
		public bool P1SelectedLeft { get { return P1AvailableLeft && hiLeft.SelectedProgramIndex == ProgramIndex.First; } }

		/// <summary>
		/// A program counts as selected only when it is also available on that side, so a
		/// disconnected side never shows a selection even if its SelectedProgramIndex matches.
		/// </summary>
		public bool P1SelectedRight { get { return P1AvailableRight && hiRight.SelectedProgramIndex == ProgramIndex.First; } }

		// P2
		// available
		public bool P2AvailableLeft { get { return DemoMode && HIStateConnectedLeft && IsProgramAvailable (ProgramIndex.Second); } }

		public bool P2AvailableRight { get { return DemoMode && HIStateConnectedRight && IsProgramAvailable (ProgramIndex.Second); } }
		//selected
		public bool P2SelectedLeft { get { return P2AvailableLeft && hiLeft.SelectedProgramIndex == ProgramIndex.Second; } }

		public bool P2SelectedRight { get { return P2AvailableRight && hiRight.SelectedProgramIndex == ProgramIndex.Second; } }

		// P3
		// available
		public bool P3AvailableLeft { get { return DemoMode && HIStateConnectedLeft && IsProgramAvailable (ProgramIndex.Third); } }

		public bool P3AvailableRight { get { return DemoMode && HIStateConnectedRight && IsProgramAvailable (ProgramIndex.Third); } }
		//selected
		public bool P3SelectedLeft { get { return P3AvailableLeft && hiLeft.SelectedProgramIndex == ProgramIndex.Third; } }

		public bool P3SelectedRight { get { return P3AvailableRight && hiRight.SelectedProgramIndex == ProgramIndex.Third; } }

		// P4
		// available
		public bool P4AvailableLeft { get { return DemoMode && HIStateConnectedLeft && IsProgramAvailable (ProgramIndex.Fourth); } }

		public bool P4AvailableRight { get { return DemoMode && HIStateConnectedRight && IsProgramAvailable (ProgramIndex.Fourth); } }
		//selected
		public bool P4SelectedLeft { get { return P4AvailableLeft && hiLeft.SelectedProgramIndex == ProgramIndex.Fourth; } }

		public bool P4SelectedRight { get { return P4AvailableRight && hiRight.SelectedProgramIndex == ProgramIndex.Fourth; } }

		// Streamer A
		// available
		public bool StreamerAAvailableLeft { get { return DemoMode && HIStateConnectedLeft && IsProgramAvailable (ProgramIndex.StreamerA); } }

		public bool StreamerAAvailableRight { get { return DemoMode && HIStateConnectedRight && IsProgramAvailable (ProgramIndex.StreamerA); } }
		//selected
		public bool StreamerASelectedLeft { get { return StreamerAAvailableLeft && hiLeft.SelectedProgramIndex == ProgramIndex.StreamerA; } }

		public bool StreamerASelectedRight { get { return StreamerAAvailableRight && hiRight.SelectedProgramIndex == ProgramIndex.StreamerA; } }

		// Streamer B
		// available
		public bool StreamerBAvailableLeft { get { return DemoMode && HIStateConnectedLeft && IsProgramAvailable (ProgramIndex.StreamerB); } }

		public bool StreamerBAvailableRight { get { return DemoMode && HIStateConnectedRight && IsProgramAvailable (ProgramIndex.StreamerB); } }
		//selected
		public bool StreamerBSelectedLeft { get { return StreamerBAvailableLeft && hiLeft.SelectedProgramIndex == ProgramIndex.StreamerB; } }

		public bool StreamerBSelectedRight { get { return StreamerBAvailableRight && hiRight.SelectedProgramIndex == ProgramIndex.StreamerB; } }

		// Streamer C
		// available
		public bool StreamerCAvailableLeft { get { return DemoMode && HIStateConnectedLeft && IsProgramAvailable (ProgramIndex.StreamerC); } }

		public bool StreamerCAvailableRight { get { return DemoMode && HIStateConnectedRight && IsProgramAvailable (ProgramIndex.StreamerC); } }
		//selected
		public bool StreamerCSelectedLeft { get { return StreamerCAvailableLeft && hiLeft.SelectedProgramIndex == ProgramIndex.StreamerC; } }

		public bool StreamerCSelectedRight { get { return StreamerCAvailableRight && hiRight.SelectedProgramIndex == ProgramIndex.StreamerC; } }

		// AutoPhone
		public bool AutoPhoneSelectedLeft { get { return DemoModeHIConnectedLeft && hiLeft.SelectedProgramIndex == ProgramIndex.AutoPhone; } }

		/// <summary>
		/// AutoPhone, IPhone and BTB skip the availability check: they show as selected whenever
		/// demo mode is on, the side is connected and its instrument has that index selected.
		/// </summary>
		public bool AutoPhoneSelectedRight { get { return DemoModeHIConnectedRight && hiRight.SelectedProgramIndex == ProgramIndex.AutoPhone; } }

		// ExternalInput1 (iPhone)
		public bool IPhoneSelectedLeft { get { return DemoModeHIConnectedLeft && hiLeft.SelectedProgramIndex == ProgramIndex.IPhone; } }

		public bool IPhoneSelectedRight { get { return DemoModeHIConnectedRight && hiRight.SelectedProgramIndex == ProgramIndex.IPhone; } }

		// ExternalInput2 (BTB)
		public bool BTBSelectedLeft { get { return DemoModeHIConnectedLeft && hiLeft.SelectedProgramIndex == ProgramIndex.BTB; } }

		public bool BTBSelectedRight { get { return DemoModeHIConnectedRight && hiRight.SelectedProgramIndex == ProgramIndex.BTB; } }
		#endregion

		#region Name of Hearing Instrument programs
		/// <summary>
		/// Names are taken from each side's own instrument on every get, with no demo-mode or
		/// connection gating, so left and right names can differ.
		/// </summary>
		public string P1NameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.First).Name; } }

		public string P1NameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.First).Name; } }

		public string P2NameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.Second).Name; } }

		public string P2NameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.Second).Name; } }

		public string P3NameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.Third).Name; } }

		public string P3NameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.Third).Name; } }

		public string P4NameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.Fourth).Name; } }

		public string P4NameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.Fourth).Name; } }

		public string StreamerANameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.StreamerA).Name; } }

		public string StreamerANameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.StreamerA).Name; } }

		public string StreamerBNameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.StreamerB).Name; } }

		public string StreamerBNameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.StreamerB).Name; } }

		public string StreamerCNameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.StreamerC).Name; } }

		public string StreamerCNameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.StreamerC).Name; } }

		public string AutoPhoneNameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.AutoPhone).Name; } }

		public string AutoPhoneNameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.AutoPhone).Name; } }

		public string IPhoneNameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.IPhone).Name; } }

		public string IPhoneNameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.IPhone).Name; } }

		public string BTBNameLeft { get { return hiLeft.GetProgramForIndex (ProgramIndex.BTB).Name; } }

		public string BTBNameRight { get { return hiRight.GetProgramForIndex (ProgramIndex.BTB).Name; } }
		#endregion

		#region For Horizontal PROGRAM available toggle button
		/// <summary>
		/// Unlike the per-side properties these read shared availability without checking demo mode
		/// or connection; they feed the horizontal toggle row.
		/// </summary>
		public bool P2Available { get { return IsProgramAvailable (ProgramIndex.Second); } }

		/// <summary>
		/// Programs 2 to 4 are switched like a stack: P2 may change only while P3 is off, P3 only
		/// while P2 is on and P4 off, P4 only while P3 is on. With P2 on and P3, P4 off, only the
		/// P2 and P3 toggles are allowed. ToggleProgramAvailable itself does not read these flags.
		/// </summary>
		public bool P2AvailableToggleAllowed { get { return DemoMode && !P3Available; } }

		public bool P3Available { get { return IsProgramAvailable (ProgramIndex.Third); } }

		public bool P3AvailableToggleAllowed { get { return DemoMode && P2Available && !P4Available; } }

		public bool P4Available { get { return IsProgramAvailable (ProgramIndex.Fourth); } }

		public bool P4AvailableToggleAllowed { get { return DemoMode && P3Available; } }

		public bool StreamerAAvailable { get { return IsProgramAvailable (ProgramIndex.StreamerA); } }

		public bool StreamerBAvailable { get { return IsProgramAvailable (ProgramIndex.StreamerB); } }

		public bool StreamerCAvailable { get { return IsProgramAvailable (ProgramIndex.StreamerC); } }
		#endregion

		#region For E2EProgram on/off switch button
		/// <summary>
		/// Read-only view of the field; it changes only through OnE2EProgramSwitchToggleCommand,
		/// which raises the change notification for it.
		/// </summary>
		public bool E2EProgramEnabled { get { return e2eProgramEnabled; } }
		#endregion

		#region Commands
		// Program Selector
		public MvxCommand OnP1LeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnP1RightButtonSelectedCommand { get; private set; }

		public MvxCommand OnP2LeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnP2RightButtonSelectedCommand { get; private set; }

		public MvxCommand OnP3LeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnP3RightButtonSelectedCommand { get; private set; }

		public MvxCommand OnP4LeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnP4RightButtonSelectedCommand { get; private set; }

		public MvxCommand OnStreamerALeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnStreamerARightButtonSelectedCommand { get; private set; }

		public MvxCommand OnStreamerBLeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnStreamerBRightButtonSelectedCommand { get; private set; }

		public MvxCommand OnStreamerCLeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnStreamerCRightButtonSelectedCommand { get; private set; }

		public MvxCommand OnAutoPhoneLeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnAutoPhoneRightButtonSelectedCommand { get; private set; }

		public MvxCommand OnIPhoneLeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnIPhoneRightButtonSelectedCommand { get; private set; }

		public MvxCommand OnBTBLeftButtonSelectedCommand { get; private set; }

		public MvxCommand OnBTBRightButtonSelectedCommand { get; private set; }

		/// <summary>
		/// There are no availability toggles for P1, AutoPhone, IPhone or BTB, matching the rows in
		/// ReCreateProgramsList that get no toggle command.
		/// </summary>
		public MvxCommand OnP2AvailableToggleCommand { get; private set; }

		public MvxCommand OnP3AvailableToggleCommand { get; private set; }

		public MvxCommand OnP4AvailableToggleCommand { get; private set; }

		public MvxCommand OnStreamerAAvailableToggleCommand { get; private set; }

		public MvxCommand OnStreamerBAvailableToggleCommand { get; private set; }

		public MvxCommand OnStreamerCAvailableToggleCommand { get; private set; }

		public MvxCommand OnE2EProgramSwitchToggleCommand { get; private set; }
		#endregion

		/// <summary>
		/// Caches the new system's instruments and subscribes to both before raising notifications
		/// for every property, so bindings re-read values against the new instruments. It does not
		/// rebuild ProgramsList; callers do that afterwards.
		/// </summary>
		private void AttachToHearingSystem (IHearingSystem newHearingSystem)
		{
			hearingSystem = newHearingSystem;
			hiLeft = hearingSystem.HILeft;
			hiRight = hearingSystem.HIRight;

			hiLeft.PropertyChanged += HearingInstrumentPropertyChanged;
			hiRight.PropertyChanged += HearingInstrumentPropertyChanged;

			RaiseAllPropertiesChanged ();
		}

		/// <summary>
		/// Unsubscribes from the instruments the given system exposes, not from the cached hiLeft
		/// and hiRight fields, so it can be pointed at a system other than the cached one.
		/// </summary>
		private void DetachFromHearingSystem (IHearingSystem oldHearingSystem)
		{
			oldHearingSystem.HILeft.PropertyChanged -= HearingInstrumentPropertyChanged;
			oldHearingSystem.HIRight.PropertyChanged -= HearingInstrumentPropertyChanged;
		}

		/// <summary>
		/// Row order is fixed: 0 to 3 are P1 to P4, 4 to 6 Streamer A to C, 7 AutoPhone, 8 IPhone,
		/// 9 BTB. ReCreateProgramsList writes into these items by index, so the list must keep at
		/// least ten items even though its setter is public.
		/// </summary>
		public ObservableCollection<TestPageProgramViewModel> ProgramsList { get; set; } = new ObservableCollection<TestPageProgramViewModel> ();

		public TestPage2ViewModel ()
		{
			// Every command is created once here, each capturing its side and program index;
			// ReCreateProgramsList hands these same instances to the rows rather than creating new
			// ones.
			OnP1LeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.First));
			OnP1RightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.First));

			OnP2LeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.Second));
			OnP2RightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.Second));

			OnP3LeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.Third));
			OnP3RightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.Third));

			OnP4LeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.Fourth));
			OnP4RightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.Fourth));

			OnStreamerALeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.StreamerA));
			OnStreamerARightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.StreamerA));

			OnStreamerBLeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.StreamerB));
			OnStreamerBRightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.StreamerB));

			OnStreamerCLeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.StreamerC));
			OnStreamerCRightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.StreamerC));

			OnAutoPhoneLeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.AutoPhone));
			OnAutoPhoneRightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.AutoPhone));

			OnIPhoneLeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.IPhone));
			OnIPhoneRightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.IPhone));

			OnBTBLeftButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Left, ProgramIndex.BTB));
			OnBTBRightButtonSelectedCommand = new MvxCommand (() => SetSelectedProgramIndex (HearingInstrumentSide.Right, ProgramIndex.BTB));

			OnP2AvailableToggleCommand = new MvxCommand (() => ToggleProgramAvailable (ProgramIndex.Second));
			OnP3AvailableToggleCommand = new MvxCommand (() => ToggleProgramAvailable (ProgramIndex.Third));
			OnP4AvailableToggleCommand = new MvxCommand (() => ToggleProgramAvailable (ProgramIndex.Fourth));
			OnStreamerAAvailableToggleCommand = new MvxCommand (() => ToggleProgramAvailable (ProgramIndex.StreamerA));
			OnStreamerBAvailableToggleCommand = new MvxCommand (() => ToggleProgramAvailable (ProgramIndex.StreamerB));
			OnStreamerCAvailableToggleCommand = new MvxCommand (() => ToggleProgramAvailable (ProgramIndex.StreamerC));

			OnE2EProgramSwitchToggleCommand = new MvxCommand (ToggleE2EProgramEnabled);

			hearingModel = Mvx.GetSingleton<IHearingModel> ();
			// On a system change the old system is detached first, then the new one attached and
			// the rows refreshed. The lambda is stored in hearingSystemChanged so Dispose can
			// remove exactly this delegate.
			hearingModel.CurrentHearingSystemChanged += hearingSystemChanged = (oldHearingSystem, newHearingSystem) => {
				DetachFromHearingSystem (oldHearingSystem);
				AttachToHearingSystem (newHearingSystem);
				ReCreateProgramsList ();
			};

			AttachToHearingSystem (hearingModel.CurrentHearingSystem);
			// E2E starts on only when both sides already have the same program selected, so the
			// initial flag never contradicts the instruments. Example: left P2 and right P2 gives
			// true; left P2 and right StreamerA gives false.
			e2eProgramEnabled = hiLeft.GetSelectedProgram ().Index == hiRight.GetSelectedProgram ().Index;

			// Initialize empty list for test page programs
			for (int i = 0; i < 10; i++) {
				// Placeholders only; their contents are filled by the ReCreateProgramsList call
				// below, which indexes items 0 through 9 directly and would throw on a shorter
				// list.
				ProgramsList.Add (new TestPageProgramViewModel ());
			}


			ReCreateProgramsList ();
		}

		/// <summary>
		/// Runs only if Dispose was never called, since Dispose suppresses finalization; it
		/// detaches from whatever system is cached at that point.
		/// </summary>
		~TestPage2ViewModel ()
		{
			DetachFromHearingSystem (hearingSystem);
		}

		/// <summary>
		/// Holds the exact delegate added to the model's event; removing a freshly written lambda
		/// would not match it and would leave the subscription in place.
		/// </summary>
		CurrentHearingSystemChanged hearingSystemChanged;

		/// <summary>
		/// The page's view disposes it when the page is closed: the model's and the instruments'
		/// handlers are released then, as they keep the finalizer from ever running.
		/// </summary>
		public void Dispose ()
		{
			// Unsubscribing from the model first means a later system change can no longer attach
			// this view model to new instruments. SuppressFinalize then keeps the finalizer from
			// detaching a second time.
			hearingModel.CurrentHearingSystemChanged -= hearingSystemChanged;
			DetachFromHearingSystem (hearingSystem);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Only state, selection and available-program changes matter here; any other property name
		/// from either instrument is ignored.
		/// </summary>
		private void HearingInstrumentPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			var hi = sender as IHearingInstrument;

			if (e.PropertyName == PropertyUtility.GetPropertyName (() => hi.State) ||
				e.PropertyName == PropertyUtility.GetPropertyName (() => hi.SelectedProgramIndex) ||
				e.PropertyName == PropertyUtility.GetPropertyName (() => hi.AvailablePrograms)) {

				// Rows are refreshed first, then every property is announced, covering both the
				// list items and the flat properties bound directly.
				ReCreateProgramsList ();
				RaiseAllPropertiesChanged ();
			}
		}

		/// <summary>
		/// With E2E on, the side argument is ignored and the index goes to the hearing system as a
		/// whole; otherwise only the instrument for the given side is changed. This method raises
		/// no notifications itself.
		/// </summary>
		private void SetSelectedProgramIndex (HearingInstrumentSide side, ProgramIndex programIndex)
		{
			if ( e2eProgramEnabled ) 
				hearingSystem.SetSelectedProgramIndex (programIndex, true);
			else 
				hearingSystem.GetHearingInstrumentForSide (side).SelectedProgramIndex = programIndex;
		}

		/// <summary>
		/// Availability is shared: it is read from the instrument with the best available state,
		/// not from a specific side. If that instrument's State is the enum's default value the
		/// result is false without looking at its programs.
		/// </summary>
		private bool IsProgramAvailable (ProgramIndex programIndex)
		{
			var hi = hearingSystem.GetHearingInstrumentWithBestAvailableState ();
			return hi.State != default (HearingInstrumentState) ? hi.GetProgramForIndex (programIndex).IsAvailable : false;
		}

		/// <summary>
		/// Reads the current availability once, then writes the opposite to every instrument, so
		/// all instruments end up equal even if they differed before. Example: the best instrument
		/// has StreamerB available, so StreamerB becomes unavailable on left and right alike.
		/// </summary>
		private void ToggleProgramAvailable (ProgramIndex programIndex)
		{
			bool isAvailableCurrently = IsProgramAvailable (programIndex);
			bool isCurrentProgramTurnedOff = false;
			ProgramIndex programIndexTogglingTo = ProgramIndex.First;

			// The loop casts to the concrete HearingInstrument and Program types because
			// SetIsAvailable and RaiseAvailableProgramsPropertyChanged are called on them; another
			// implementation of the interfaces would fail here.
			foreach (HearingInstrument hi in hearingSystem.HearingInstruments) {
				var program = hi.GetProgramForIndex (programIndex) as Program;
				program.SetIsAvailable (!isAvailableCurrently);

				// if the selected program is being turned off,
				// the selection falls back to the first program
				if (isAvailableCurrently && hi.SelectedProgramIndex == programIndex)
					isCurrentProgramTurnedOff = true;

				// Raised per instrument right after its program is changed, so each instrument
				// reports its own update.
				hi.RaiseAvailableProgramsPropertyChanged ();
			}

			(hearingSystem as HearingSystem).RaiseFittingChangedEvent ();

			// Set only when turning a program off while some instrument had it selected; the
			// selection then moves to the first program through the system-wide call. Example: P3
			// on, left on P3, right on P1; toggling P3 off flags the left and then selects P1
			// system-wide.
			if (isCurrentProgramTurnedOff) {
				hearingSystem.SetSelectedProgramIndex (programIndexTogglingTo, true);
			}
		}

		/// <summary>
		/// Turning E2E on while the sides differ first applies the best-state instrument's
		/// selection system-wide, so later selections start from one program. Example: left on P2,
		/// right on StreamerA, best instrument is the right one: StreamerA is selected system-wide.
		/// Turning E2E off changes no selection.
		/// </summary>
		private void ToggleE2EProgramEnabled ()
		{
			if (!e2eProgramEnabled) {
				// turning E2E on while the sides differ: reselect the program of the best HI
				if (hiLeft.GetSelectedProgram().Index != hiRight.GetSelectedProgram().Index) {
					var bestHearingInstrumentProgram = hearingSystem.GetHearingInstrumentWithBestAvailableState().GetSelectedProgram();
					hearingSystem.SetSelectedProgramIndex(bestHearingInstrumentProgram.Index, true);
				}
			}

			// Only E2EProgramEnabled is announced; no rows are rebuilt here.
			e2eProgramEnabled = !e2eProgramEnabled;
			RaisePropertyChanged (() => E2EProgramEnabled);
		}

		/// <summary>
		/// Copies the computed properties into the ten existing rows in place, so the collection
		/// itself is never replaced or resized. Each property is evaluated as it is read, so the
		/// rows reflect the instruments at call time.
		/// </summary>
		private void ReCreateProgramsList()
		{
			var item0 = ProgramsList[0];
			// P1 gets no availability toggle command or ToggleAvailable value; only rows 1 to 6
			// are given one.
			item0.AvailableLeft = P1AvailableLeft;
			item0.AvailableRight = P1AvailableRight;
			item0.NameLeft = P1NameLeft;
			item0.NameRight = P1NameRight;
			item0.SelectedLeft = P1SelectedLeft;
			item0.SelectedRight = P1SelectedRight;
			item0.LeftButtonSelectedCommand = OnP1LeftButtonSelectedCommand;
			item0.RightButtonSelectedCommand = OnP1RightButtonSelectedCommand;

			var item1 = ProgramsList [1];
			item1.AvailableLeft = P2AvailableLeft;
			item1.AvailableRight = P2AvailableRight;
			item1.NameLeft = P2NameLeft;
			item1.NameRight = P2NameRight;
			item1.SelectedLeft = P2SelectedLeft;
			item1.SelectedRight = P2SelectedRight;
			item1.LeftButtonSelectedCommand = OnP2LeftButtonSelectedCommand;
			item1.RightButtonSelectedCommand = OnP2RightButtonSelectedCommand;
			// ToggleAvailable carries the shared availability, while AvailableLeft and
			// AvailableRight also include demo mode and each side's connection.
			item1.AvailableToggleCommand = OnP2AvailableToggleCommand;
			item1.ToggleAvailable = P2Available;


			var item2 = ProgramsList[2];
			item2.AvailableLeft = P3AvailableLeft;
			item2.AvailableRight = P3AvailableRight;
			item2.NameLeft = P3NameLeft;
			item2.NameRight = P3NameRight;
			item2.SelectedLeft = P3SelectedLeft;
			item2.SelectedRight = P3SelectedRight;
			item2.LeftButtonSelectedCommand = OnP3LeftButtonSelectedCommand;
			item2.RightButtonSelectedCommand = OnP3RightButtonSelectedCommand;
			item2.AvailableToggleCommand = OnP3AvailableToggleCommand;
			item2.ToggleAvailable = P3Available;


			var item3 = ProgramsList[3];
			item3.AvailableLeft = P4AvailableLeft;
			item3.AvailableRight = P4AvailableRight;
			item3.NameLeft = P4NameLeft;
			item3.NameRight = P4NameRight;
			item3.SelectedLeft = P4SelectedLeft;
			item3.SelectedRight = P4SelectedRight;
			item3.LeftButtonSelectedCommand = OnP4LeftButtonSelectedCommand;
			item3.RightButtonSelectedCommand = OnP4RightButtonSelectedCommand;
			item3.AvailableToggleCommand = OnP4AvailableToggleCommand;
			item3.ToggleAvailable = P4Available;

			var item4 = ProgramsList[4];
			item4.AvailableLeft = StreamerAAvailableLeft;
			item4.AvailableRight = StreamerAAvailableRight;
			item4.NameLeft = StreamerANameLeft;
			item4.NameRight = StreamerANameRight;
			item4.SelectedLeft = StreamerASelectedLeft;
			item4.SelectedRight = StreamerASelectedRight;
			item4.LeftButtonSelectedCommand = OnStreamerALeftButtonSelectedCommand;
			item4.RightButtonSelectedCommand = OnStreamerARightButtonSelectedCommand;
			item4.AvailableToggleCommand = OnStreamerAAvailableToggleCommand;
			item4.ToggleAvailable = StreamerAAvailable;

			var item5 = ProgramsList[5];
			item5.AvailableLeft = StreamerBAvailableLeft;
			item5.AvailableRight = StreamerBAvailableRight;
			item5.NameLeft = StreamerBNameLeft;
			item5.NameRight = StreamerBNameRight;
			item5.SelectedLeft = StreamerBSelectedLeft;
			item5.SelectedRight = StreamerBSelectedRight;
			item5.LeftButtonSelectedCommand = OnStreamerBLeftButtonSelectedCommand;
			item5.RightButtonSelectedCommand = OnStreamerBRightButtonSelectedCommand;
			item5.AvailableToggleCommand = OnStreamerBAvailableToggleCommand;
			item5.ToggleAvailable = StreamerBAvailable;

			var item6 = ProgramsList[6];
			item6.AvailableLeft = StreamerCAvailableLeft;
			item6.AvailableRight = StreamerCAvailableRight;
			item6.NameLeft = StreamerCNameLeft;
			item6.NameRight = StreamerCNameRight;
			item6.SelectedLeft = StreamerCSelectedLeft;
			item6.SelectedRight = StreamerCSelectedRight;
			item6.LeftButtonSelectedCommand = OnStreamerCLeftButtonSelectedCommand;
			item6.RightButtonSelectedCommand = OnStreamerCRightButtonSelectedCommand;
			item6.AvailableToggleCommand = OnStreamerCAvailableToggleCommand;
			item6.ToggleAvailable = StreamerCAvailable;

			var item7 = ProgramsList[7];
			// These three rows are always marked available on both sides, whatever demo mode or
			// connection say; their selection flags are still gated by both.
			item7.AvailableLeft = true;
			item7.AvailableRight = true;
			item7.NameLeft = AutoPhoneNameLeft;
			item7.NameRight = AutoPhoneNameRight;
			item7.SelectedLeft = AutoPhoneSelectedLeft;
			item7.SelectedRight = AutoPhoneSelectedRight;
			item7.LeftButtonSelectedCommand = OnAutoPhoneLeftButtonSelectedCommand;
			item7.RightButtonSelectedCommand = OnAutoPhoneRightButtonSelectedCommand;

			var item8 = ProgramsList[8];
			item8.AvailableLeft = true;
			item8.AvailableRight = true;
			item8.NameLeft = IPhoneNameLeft;
			item8.NameRight = IPhoneNameRight;
			item8.SelectedLeft = IPhoneSelectedLeft;
			item8.SelectedRight = IPhoneSelectedRight;
			item8.LeftButtonSelectedCommand = OnIPhoneLeftButtonSelectedCommand;
			item8.RightButtonSelectedCommand = OnIPhoneRightButtonSelectedCommand;

			var item9 = ProgramsList[9];
			item9.AvailableLeft = true;
			item9.AvailableRight = true;
			item9.NameLeft = BTBNameLeft;
			item9.NameRight = BTBNameRight;
			item9.SelectedLeft = BTBSelectedLeft;
			item9.SelectedRight = BTBSelectedRight;
			item9.LeftButtonSelectedCommand = OnBTBLeftButtonSelectedCommand;
			item9.RightButtonSelectedCommand = OnBTBRightButtonSelectedCommand;
		}
	}
}
