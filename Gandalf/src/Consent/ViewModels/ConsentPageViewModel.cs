/*
 * Generic base for consent flow pages. Each page gets a navigation state manager: the MvvmCross
 * singleton, or a new one if that lookup throws. When Init receives a known FlowId, the page also
 * gets the flow state stored under that id. Continue buttons start a flow on first use, record the
 * launching page and navigate to the next page with the flow id, so every page of one flow reads
 * the same state. The remaining helpers build toolbar buttons and labels in the light theme.
 */
using Common;
using Gandalf.Classes;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using Model.Consent;
using Persistence;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using System;
using System.Collections.ObjectModel;

namespace Gandalf.Consent.ViewModels
{
    public abstract class ConsentPageViewModel<TManager, TState> : PageViewModelBase where TManager : NavigationStateManager<Guid, TState> where TState : PageViewModelNavigationStateBase, new()
    {
        /// <summary>
        /// Both are resolved synchronously through .Result when the generic type is first
        /// initialized. They are shared by every page with the same type arguments.
        /// </summary>
        protected static readonly IConsentManager _consentManager = Singleton.Get<IConsentManager>().Result;
        protected static readonly IPersistenceManager _persistenceManager = Singleton.Get<IPersistenceManager>().Result;
        /// <summary>
        /// Stays Complete unless Init sets it from the arguments.
        /// </summary>
        public ConsentState State { get; set; } = ConsentState.Complete;

        protected override ObservableCollection<PageElementViewModel> Elements
        {
            get
            {
                return PageElements;
            }
        }

        protected ConsentPageViewModel()
        {
            try
            {
                // If the lookup throws, a new manager is created; the as cast is needed because
                // TManager is only constrained to the base type.
                StateDataManager = Mvx.GetSingleton<TManager>();
            }
            catch(Exception)
            {
                StateDataManager = new NavigationStateManager<Guid, TState>() as TManager;
            }
        }

        public virtual void Init(ConsentPageViewModelInitArguments args)
        {
            // Guid.Empty means no flow has started yet; an id that is not found leaves StateData
            // unchanged.
            if (args.FlowId != Guid.Empty)
            {
                TState state;
                if (StateDataManager.TryGetItem(args.FlowId, out state)) StateData = state;
            }
            Item = args.Item;
            State = args.State;
            // Runs last, so derived pages see StateData, Item and State already set.
            OnInitComplete();
        }

        public int Item { get; set; }

        protected virtual void OnInitComplete()
        {
        }

        protected TState StateData { get; set; }
        protected TManager StateDataManager { get; set; }

        /// <summary>
        /// Requires StateData to be set, since it reads StateData.Id.
        /// </summary>
        protected ConsentPageViewModelInitArguments CreateNextPageArgs()
        {
            return new ConsentPageViewModelInitArguments
            {
                FlowId = StateData.Id
            };
        }

        protected ToolbarButtonViewModel CreateGoToPreviousButton(Alignment alignment = Alignment.Left)
        {
            // Goes back by closing this page, and is disabled while IsBusy.
            var cmd = new SimplePageButtonCommand(m => Close(this), m => !IsBusy);

            var icon = new IconViewModel
            {
                IconName = "icon_arrow_left_circle_s",
                NormalColor = SharedThemeManager.LightTheme.Brand
            };

            var label = new LabelViewModel
            {
                Text = Resources.Strings.ROSNewRSRButtonPrevious,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter
            };

            return CreateButton(cmd, label, icon, ToolbarButtonType.Standard, alignment);
        }

        protected ToolbarButtonViewModel CreateFooterTitle(string title, Alignment alignment = Alignment.Center)
        {
            // The command has no actions, so this button serves only as a title label.
            var cmd = new SimplePageButtonCommand(null, null);

            var icon = new IconViewModel();

            var label = new LabelViewModel
            {
                Text = title,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter
            };

            return CreateButton(cmd, label, icon, ToolbarButtonType.Standard, alignment);
        }

        protected ToolbarButtonViewModel CreateCancelButton(Alignment alignment = Alignment.Right)
        {
            // Tells the consent manager to abort before tearing down the page flow.
            var cmd = new SimplePageButtonCommand(m => { _consentManager.AbortConsentFlow(); CancelFlow(); }, m => true);

            var icon = new IconViewModel
            {
                IconName = "icon_close_m",
                NormalColor = SharedThemeManager.LightTheme.Element
            };

            return CreateButton(cmd, null, icon, ToolbarButtonType.Cancel, alignment);
        }

        protected ToolbarButtonViewModel CreateContinueButton<T>(Alignment alignment = Alignment.Right, bool includeIcon = true, string text = null) where T : ConsentPageViewModel<TManager, TState>
        {
            return CreateDynamicContinueButton(() => typeof(T), alignment, includeIcon, text);
        }

        protected ToolbarButtonViewModel CreateDynamicContinueButton(Func<Type> viewModelResolveFunc, Alignment alignment = Alignment.Right, bool includeIcon = true, string text = null)
        {
            // The resolver is called at click time, so the target page type can be decided then.
            if (viewModelResolveFunc == null) throw new ArgumentNullException(nameof(viewModelResolveFunc));

            var cmd = new SimplePageButtonCommand(m =>
            {
                // The first continue in a flow creates its state under a new Guid, and the first
                // page to navigate becomes the Launcher that CancelFlow closes.
                if (StateData == null)
                {
                    StateData = StateDataManager.StartNew(Guid.NewGuid());
                }

                if (StateData.Launcher == null)
                {
                    StateData.Launcher = this;
                }

                // NavigationWillOccur runs only when navigation is not blocked, and the CanExecute
                // delegate below disables the button in that case.
                if(!NavigationBlocked)
                    NavigationWillOccur();

                ShowViewModel(viewModelResolveFunc(), new ConsentPageViewModelInitArguments { FlowId = StateData.Id });
            },
            m =>
            {
                return !NavigationBlocked;
            });

            var icon = includeIcon ? new IconViewModel
            {
                IconName = "icon_arrow_right_circle_s",
                NormalColor = SharedThemeManager.LightTheme.Brand
            } : null;

            var label = new LabelViewModel
            {
                Text = text ?? Resources.Strings.ROSNewRSRButtonNext,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight
            };

            // Places the icon to the right of the label.
            return CreateButton(cmd, label, icon, ToolbarButtonType.Navigation, alignment, Alignment.Right);
        }

        protected ToolbarButtonViewModel CreateStartButton(Action<PageViewModelBase> execute, Func<PageViewModelBase, bool> canExecute = null, Alignment alignment = Alignment.Center, string text = null)
        {
            // A null canExecute leaves the button always enabled.
            var cmd = new SimplePageButtonCommand(execute, m => canExecute == null || canExecute(m));

            var label = CreateButtonLabel(text ?? Resources.Strings.RemoteOptimizationRFXInstallationButtonStart, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight);

            return CreateButton(cmd, label, null, ToolbarButtonType.Standard, alignment);
        }

        protected ToolbarButtonViewModel CreateDynamicStartButton<T>(Alignment alignment = Alignment.Center, string text = null)
        {
            return CreateDynamicStartButton(() => typeof(T), alignment, text);
        }

        protected ToolbarButtonViewModel CreateDynamicStartButton(Func<Type> viewModelResolveFunc, Alignment alignment = Alignment.Center, string text = null)
        {
            // Reuses the continue command, so this button also starts the flow and navigates with
            // the flow id; only the icon and text differ.
            var button = CreateDynamicContinueButton(viewModelResolveFunc, alignment);

            button.Icon = null;
            button.Label.Text = text ?? Resources.Strings.RemoteOptimizationRFXInstallationButtonStart;

            return button;
        }

        protected ToolbarButtonViewModel CreateButton(PageButtonCommand cmd, LabelViewModel label = null, IconViewModel icon = null, ToolbarButtonType type = ToolbarButtonType.Standard, Alignment alignment = Alignment.Default, Alignment iconAlignment = Alignment.Left)
        {
            // A cancel button passes only an icon and a footer title only a label, but at least
            // one of the two is required.
            if (label == null && icon == null)
                throw new InvalidOperationException("Creating a page button without either a label or an icon is not allowed");

            var button = new ToolbarButtonViewModel
            {
                ButtonType = type,
                Click = cmd,
                HorizontalAlignment = alignment,
                Label = label,
                Icon = icon,
                IconHorizontalAlignment = iconAlignment
            };

            return button;
        }

        protected LabelViewModel CreateButtonLabel(string text)
        {
            return CreateButtonLabel(text, SharedThemeManager.LightTheme.FontStyles.Button1);
        }

        protected LabelViewModel CreateAlternateButtonLabel(string text)
        {
            return CreateButtonLabel(text, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActiveCenter);
        }

        protected LabelViewModel CreateBoldButtonLabel(string text)
        {
            return CreateButtonLabel(text, SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight);
        }

        protected LabelViewModel CreateButtonLabel(string text, FontStyle style)
        {
            return new LabelViewModel
            {
                FontStyle = style,
                Text = text,
            };
        }
    }
}
