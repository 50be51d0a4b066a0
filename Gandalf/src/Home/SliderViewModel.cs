/*
 * Holds one slider's bindable state: its value, default markers, enabled and adjustable flags, and
 * colors. Property-changed notifications are raised only on real changes. The owning view model
 * assigns the SlideChanging and SlideChanged commands that carry slide positions.
 */
using System;
using System.Linq.Expressions;
using Gandalf.Managers.VolumeManager;
using Model;
using MvvmCross.Core.ViewModels;
using Newtonsoft.Json;

using MvvmCross.Platform;



using Common;

namespace Gandalf.Home
{
    public class SliderViewModel : MvxViewModel
    {
        private float value;
        private float[] defaultValues;

        public float Value
        {
            get
            {
                return value;
            }
            set
            {
                // Changes no larger than float.Epsilon are ignored, so assigning the current value
                // raises no notification.
                if (Math.Abs(this.value - value) > float.Epsilon)
                {
                    this.value = value;
                    RaisePropertyChanged(() => Value);
                }
            }
        }

        /// <summary>
        /// Stores and notifies even when the value is unchanged, so bindings re-read it.
        /// </summary>
        public void ForceSetValue(float value)
        {
            this.value = value;
            RaisePropertyChanged(() => Value);
        }

        public float DefaultValue
        {
            get { return defaultValue; }
            set
            {
                if (Math.Abs(defaultValue - value) > float.Epsilon)
                {
                    defaultValue = value;
                    RaisePropertyChanged(() => DefaultValue);
                }
            }
        }

        /// <summary>
        /// Compared by reference: a new array with equal contents still notifies, while changing
        /// elements of the current array does not.
        /// </summary>
        public float[] DefaultValues
        {
            get { return defaultValues; }
            set
            {
                if (defaultValues != value)
                {
                    defaultValues = value;
                    RaisePropertyChanged(() => DefaultValues);
                }
            }
        }


        private bool enabled = true;
        public bool Enabled {
            get { return enabled; }
            set { if (enabled != value) { enabled = value; RaisePropertyChanged(() => Enabled); } }
        }

        private bool adjustable = true;
        public bool Adjustable {
            get
            {
                return adjustable;
            }
            set
            {
                if (adjustable != value)
                {
                    adjustable = value; RaisePropertyChanged(() => Adjustable);
                }
            }
        }

        /// <summary>
        /// Starts at -1, the same value the slider-pair code assigns when there is no single
        /// default.
        /// </summary>
        private float defaultValue = -1;

        PelnoDor shadowColor;
        public PelnoDor ShadowColor
        {
            get { return shadowColor; }
            set { if (shadowColor != value) { shadowColor = value; RaisePropertyChanged(() => ShadowColor); } }
        }

        PelnoDor backgroundColor;
        public PelnoDor BackgroundColor {
            get { return backgroundColor; }
            set { if (backgroundColor != value) { backgroundColor = value; RaisePropertyChanged(() => BackgroundColor); } }
        }

        PelnoDor backgroundEndColor;
        public PelnoDor BackgroundEndColor
        {
            // An unset end color, equal to the default value, falls back to BackgroundColor.
            get { return backgroundEndColor == default(PelnoDor) ? backgroundColor : backgroundEndColor;}
            set { if (backgroundEndColor != value) { backgroundEndColor = value; RaisePropertyChanged(() => BackgroundEndColor); } }
        }

        PelnoDor thumbColor;
        public PelnoDor ThumbColor {
            get { return thumbColor; }
            set { if (thumbColor != value) { thumbColor = value; RaisePropertyChanged(() => ThumbColor); } }
        }

        PelnoDor highlightedColor;
        public PelnoDor HighlightedColor {
            get { return highlightedColor; }
            set { if (highlightedColor != value) { highlightedColor = value; RaisePropertyChanged(() => HighlightedColor); } }
        }

        PelnoDor strokeColor;
        public PelnoDor StrokeColor {
            get { return strokeColor; }
            set { if (strokeColor != value) { strokeColor = value; RaisePropertyChanged(() => StrokeColor); } }
        }

        PelnoDor disabledColor;
        public PelnoDor DisabledColor
        {
            get { return disabledColor; }
            set { if (disabledColor != value) { disabledColor = value; RaisePropertyChanged(() => DisabledColor); } }
        }

        /// <summary>
        /// Assigned by the owner; SliderPairViewModel binds them to its Do*SliderChanging and
        /// Do*SliderChanged hooks, which receive the slider position as a float.
        /// </summary>
        public MvxCommand<float> SlideChanging { get; set; }
        public MvxCommand<float> SlideChanged { get; set; }
    }
}
