/*
 * Tracks a control's selected, moved and enabled flags and derives one CurrentColor from them. The
 * Selected and Enabled setters ignore repeated values, raise their own change and then recompute
 * the colour. Each colour setter also recomputes it, so CurrentColor follows the latest flag and
 * colour inputs. Moved is tracked and raised but plays no part in the colour. ButtonViewModel
 * fills these colours from the theme in its SetupColors.
 */
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.Common
{
    public class UISelectorViewModel : ThemedMvxViewModel
    {
        private bool _selected = false;
        public virtual bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                if (value == _selected)
                    return;
                _selected = value;
                RaisePropertyChanged(() => Selected);
                // The flag's notification is raised before the colour's, so a view sees Selected
                // change first and CurrentColor right after.
                ReflectCurrentColorFromState();
            }
        }

        private bool _moved = false;
        public virtual bool Moved
        {
            get
            {
                return _moved;
            }
            set
            {
                if (value == _moved)
                    return;
                _moved = value;
                RaisePropertyChanged(() => Moved);
            }
        }

        private bool _enabled = true;
        public virtual bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                if (value == _enabled)
                    return;
                _enabled = value;
                RaisePropertyChanged(() => Enabled);
                ReflectCurrentColorFromState();
            }
        }

        private PelnoDor _currentColor;
        public virtual PelnoDor CurrentColor
        {
            get
            {
                return this._currentColor;
            }
            // Private, so CurrentColor only changes through ReflectCurrentColorFromState; it
            // raises its notification even when the computed colour is the same as before.
            private set
            {
                this._currentColor = value;
                RaisePropertyChanged(() => CurrentColor);
            }
        }

        private PelnoDor _selectedColor;
        public virtual PelnoDor SelectedColor
        {
            get
            {
                return this._selectedColor;
            }
            // The state colour setters raise nothing for themselves, only the recomputed
            // CurrentColor.
            set
            {
                this._selectedColor = value;
                ReflectCurrentColorFromState();
            }
        }

        private PelnoDor _normalColor;
        public virtual PelnoDor NormalColor
        {
            get
            {
                return this._normalColor;
            }
            set
            {
                this._normalColor = value;
                ReflectCurrentColorFromState();
            }
        }

        private PelnoDor _disabledColor;
        public virtual PelnoDor DisabledColor
        {
            get
            {
                return this._disabledColor;
            }
            set
            {
                this._disabledColor = value;
                ReflectCurrentColorFromState();
            }
        }

        private PelnoDor _disabledSelectedColor;
        public virtual PelnoDor DisabledSelectedColor
        {
            get
            {
                return this._disabledSelectedColor;
            }
            set
            {
                this._disabledSelectedColor = value;
                ReflectCurrentColorFromState();
            }
        }

        /// <summary>
        /// When enabled and selected the colour is SelectedColor, and when enabled and not selected
        /// it is NormalColor. When disabled it is NormalColor.DefaultDisabledColor() whether
        /// selected or not. For example, setting Enabled to false on a selected button replaces
        /// SelectedColor with the disabled form of NormalColor.
        /// </summary>
        private void ReflectCurrentColorFromState()
        {
            if (_enabled)
            {
                if (_selected)
                {
                    CurrentColor = SelectedColor;
                }
                else
                {
                    CurrentColor = NormalColor;
                }
            }
            else
            {
                CurrentColor = NormalColor.DefaultDisabledColor();
            }
        }
    }
}
