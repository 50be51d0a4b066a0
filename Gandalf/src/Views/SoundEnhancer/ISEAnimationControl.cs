/*
 * Animated control contract exposing a slider, an editable title, a write-only list of states, and
 * events for when interaction starts and ends.
 */
using Gandalf.Home;
using System;
using System.Collections.Generic;

namespace Gandalf.Views.SoundEnhancer
{
    public interface ISEAnimationControl
    {
        IBaseSlider Slider { get; }
        void ForceHideIfNotActive();
        string Title {get;set;}
        List<string> States { set; }
        event EventHandler<EventArgs> InteractionStarted;
        event EventHandler<EventArgs> InteractionEnded;
    }
}
