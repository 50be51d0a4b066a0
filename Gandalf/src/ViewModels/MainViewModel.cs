/*
 * Root view model that builds four child view models and gives Home, Connectivity and Personal a
 * back reference to itself. It exposes SelectedIndex and a badge count for the view to bind, where
 * the badge is null when there is nothing to show. The constructor sets the badge from
 * BadgeManager and keeps it current, presents the entry flow only when the completed flag is set,
 * and calls HandleAbortedInstallation on the RfuFlowManager. Start later subscribes to cloud
 * availability, whose handler syncs the badge total again.
 */
using System;

using MvvmCross.Core.ViewModels;
using Gandalf.ViewModels.EntryFlow;
using MvvmCross.Platform;
using Gandalf.Classes;
using Gandalf.ViewModels.Common.Reconnect;
using MvvmCross.Localization;
using Cloud;
using Common;
using Gandalf.ROS.RFU;

namespace Gandalf.ViewModels
{
    public class MainViewModel : StateMachineViewModel
    {
        public HomeViewModel Home { get; private set; }
        public ConnectivityViewModel Connectivity { get; private set; }
        public PersonalViewModel Personal { get; private set; }
        public MoreViewModel More { get; private set; }

        int selectedIndex;
        /// <summary>
        /// Raises change notification on every set, even when the value is unchanged.
        /// </summary>
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                selectedIndex = value;
                RaisePropertyChanged(() => SelectedIndex);
            }
        }

        int? myBrandNameBadge;
        /// <summary>
        /// Null rather than 0 means no badge: both UpdateMyBrandNameBadge and
        /// CloudAvailabilityChangedHandler map any total of 0 or less to null.
        /// </summary>
        public int? MyBrandNameBadge
        {
            get
            {
                return myBrandNameBadge;
            }
            set
            {
                myBrandNameBadge = value;
                RaisePropertyChanged("MyBrandNameBadge");
            }
        }
        public ConnectionStatusViewModel ReconnectModel { get; private set; }

        public MainViewModel()
        {

            //Home vm
            Home = Mvx.CanResolve<HomeViewModel>() ? Mvx.Resolve<HomeViewModel>() : Mvx.IocConstruct<HomeViewModel>();
            // Home comes from the container when it can be resolved there, and otherwise is
            // constructed like the other children; the back reference is set either way.
            Home.MainViewModel = this;

            //Connectivity vm
            Connectivity = Mvx.IocConstruct<ConnectivityViewModel>();
            Connectivity.MainViewModel = this;

            //Personal vm
            Personal = Mvx.IocConstruct<PersonalViewModel>();
            Personal.MainViewModel = this;

            //More vm
            More = Mvx.IocConstruct<MoreViewModel>();
            ReconnectModel = Mvx.IocConstruct<ConnectionStatusViewModel>();

            //badge
            var badge = Mvx.GetSingleton<BadgeManager>();

            // The badge is recomputed on every total change; the direct call below sets the
            // starting value, as the handler only runs on later changes.
            badge.TotalChanged += (sender, e) => 
            {                
                UpdateMyBrandNameBadge();
            };

            UpdateMyBrandNameBadge();

            // .Result blocks the constructor until both singletons are available.
            var entryFlowInterface = Singleton.Get<IEntryFlowManager>().Result;
            var persistenceManager = Singleton.Get<Persistence.IPersistenceManager>().Result;

            var entryFlowCompleted = persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed");

            // The entry flow is offered only when the persisted completed flag is true; when it is
            // false nothing is presented here.
            if(entryFlowCompleted)
            {
                entryFlowInterface.PresentEntryFlowIfRequired(this);
            }

            var rfuFlowManager = Mvx.GetSingleton<RfuFlowManager>();
            rfuFlowManager.HandleAbortedInstallation();
        }
        public override void Start()
        {            
            // The cloud manager arrives asynchronously; on an exception or a null result no
            // handler is attached and the badge keeps its value. On success the handler is also
            // called once directly, so the badge reflects availability at start and not only later
            // changes.
            Singleton.Get<CloudManager>().ContinueWith(t =>
            {
                if (t.Exception == null && t.Result != null)
                {
                    t.Result.CloudAvailabilityChanged += CloudAvailabilityChangedHandler;
                    CloudAvailabilityChangedHandler(t.Result, EventArgs.Empty);
                }
            });
        }

        private void UpdateMyBrandNameBadge()
        {
            var badge = Mvx.GetSingleton<BadgeManager>();
            int current = badge.GetMyBrandNameTotal();
            // Example: a total of 3 shows 3, a total of 0 becomes null and hides the badge.
            MyBrandNameBadge = current > 0 ? current : (int ?)null;
        }

        private void CloudAvailabilityChangedHandler(object sender, EventArgs e)
        {
            var cloudManager = sender as CloudManager;

            // Events from any other sender are ignored and leave the badge unchanged.
            if (cloudManager == null)
                return;

            int total = 0;

            // Syncs and reads the total when ROS is available, or when it is not but a badge is
            // still shown; a null badge compares false with > 0. Example: unavailable with a null
            // badge skips syncing, total stays 0 and the badge stays null.
            if(cloudManager.CloudAvailability.IsRosAvailable == true)
            {
                var badge = Mvx.GetSingleton<BadgeManager>();
                badge.SyncMyBrandNameTotal();
                total = badge.GetMyBrandNameTotal();
            }
            else if(MyBrandNameBadge > 0)
            {
                var badge = Mvx.GetSingleton<BadgeManager>();
                badge.SyncMyBrandNameTotal();
                total = badge.GetMyBrandNameTotal();
            }
            MyBrandNameBadge = total > 0 ? total : (int?)null;
        }

       
        public override void Cleanup()
        {
        }

        public override void TearDown()
        {
        }
    }

}
