/*
 * Mirrors the connection state of a left and a right hearing instrument into an inner entry-flow
 * progress view model. Outside demo mode, and when autoUpdate is true, the constructor takes the
 * current hearing system from the MvvmCross singleton. Assigning that system subscribes to each
 * side's instrument and draws both sides at once. Later State changes arrive through
 * HI_PropertyChanged and go through the same per-side UpdateDisplay, which callers can also call
 * directly with an explicit state and tint.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Gandalf.Classes;
using Gandalf.ViewModels.EntryFlow.Elements;
using Model;
using MvvmCross.Platform;

namespace Gandalf.ViewModels.Common.Pages
{
	public class ConnectionProgressViewModel : PageElementViewModel
	{
	    public ConnectionProgressViewModel(bool enableCheckMark, bool autoUpdate = true)
	    {
	        ConnectionStatus = new EntryFlow.Elements.ConnectionProgressViewModel(autoUpdate)
            {
                EnableCheckMark = enableCheckMark,
            };
	        // In demo mode, or with autoUpdate false, no hearing system is attached, so the
	        // display changes only through explicit UpdateDisplay calls.
	        if (!DemoModeHelper.IsInDemoMode && autoUpdate)
	        {
	            HearingSystem = Mvx.GetSingleton<IHearingModel>().CurrentHearingSystem;
	        }
	    }

	    public EntryFlow.Elements.ConnectionProgressViewModel ConnectionStatus { get; private set; }

	    public bool HideErrors
	    {
	        get { return ConnectionStatus.HideErrors; }
            set { ConnectionStatus.HideErrors = value; }
	    }

	    private IHearingSystem hearingSystem;

	    private IHearingSystem HearingSystem
	    {
	        get { return hearingSystem; }
	        set
	        {
	            hearingSystem = value;              

                // Only the first instrument found for each side is used, and a missing side is
                // skipped. Drawing right after subscribing sets the display before any change
                // event arrives.
                if(value != null)
                {
                    var left = value.HearingInstruments.FirstOrDefault(x => x.Side == HearingInstrumentSide.Left);
                    var right = value.HearingInstruments.FirstOrDefault(x => x.Side == HearingInstrumentSide.Right);

                    if (left != null)
                    {
                        left.PropertyChanged += HI_PropertyChanged;
                    }
                    if (right != null)
                    {
                        right.PropertyChanged += HI_PropertyChanged;
                    }

                    UpdateDisplay(left);
                    UpdateDisplay(right);
                }
	        }
	    }

	    public void UpdateDisplay(HearingInstrumentSide side, HearingInstrumentState state, PelnoDor? tintColor = null)
	    {
	        DeviceConnectionProgressViewModel device = side == HearingInstrumentSide.Left ? ConnectionStatus.LeftDeviceProgressViewModel : ConnectionStatus.RightDeviceProgressViewModel;

	        // A null tint resets the device tint, so every call without a tint, automatic updates
	        // included, clears any tint applied earlier.
	        if (tintColor != null)
	            device.ApplyTintColor(tintColor.Value);
	        else
	            device.ResetTintColor();

	        switch (state)
	        {
	            case HearingInstrumentState.NotUsed:
	                device.Status = ViewModels.EntryFlow.Elements.ConnectionStatus.NotAvailable;
	                break;

	            // A Paired instrument is shown as ConnectionFailed, not as Connecting; any state
	            // outside the four cases throws NotSupportedException.
	            case HearingInstrumentState.Paired:
	                device.Status = ViewModels.EntryFlow.Elements.ConnectionStatus.ConnectionFailed;
	                break;

	            case HearingInstrumentState.Connecting:
	                device.Status = ViewModels.EntryFlow.Elements.ConnectionStatus.Connecting;
	                break;

	            case HearingInstrumentState.Connected:
	                device.Status = ViewModels.EntryFlow.Elements.ConnectionStatus.ConnectionSucceeded;
	                break;

	            default:
	                throw new NotSupportedException(String.Format("The state '{0}' is not supported", state));
	        }
	    }

	    private void UpdateDisplay(IHearingInstrument hi)
	    {
	        if(hi == null)
	            return;

	        UpdateDisplay(hi.Side, hi.State);
	    }

        private void HI_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IHearingInstrument hi = sender as IHearingInstrument;

            // Ignores senders that are not instruments and every property other than State.
            if (hi == null || e.PropertyName != "State")
                return;

            UpdateDisplay(hi);
        }

    }
}
