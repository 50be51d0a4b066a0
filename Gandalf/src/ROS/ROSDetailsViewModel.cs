/*
 * Base for detail pages that expose their content as one observable Items list. The list starts
 * with a single loading placeholder, and LoadDetailsAsync replaces its contents with whatever
 * CreateItemsAsync returns. The CreateExceptionItems helpers build a one-entry error list with an
 * alert icon for showing failures, and TitleText raises change notifications through SetProperty.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Common;
using System;

namespace Gandalf.ROS
{
    public abstract partial class ROSDetailsViewModel : RosViewModelBase
    {
        private string titleText;

        protected ROSDetailsViewModel()
        {
            // Seeding the list here means the page shows progress before any details load.
            Items =
                new ObservableCollection<object>(CreateLoadingItems());
        }

        public ObservableCollection<object> Items
        {
            get; private set;
        }

        public string TitleText
        {
            get { return titleText; }
            protected set
            {
                SetProperty(ref titleText, value);
            }
        }

        public async Task LoadDetailsAsync()
        {
            // Reloading the existing collection keeps the same Items instance, so bindings to it
            // stay attached.
            Items.Reload(await CreateItemsAsync());
        }

        protected ROSDetailsExceptionViewModel[] CreateExceptionItems()
        {
            return CreateExceptionItems(Resources.Strings.ROSExceptionAlertMessageRetrieveData);
        }

        protected ROSDetailsExceptionViewModel[] CreateExceptionItems(Exception ex)
        {
            // The exception message is appended directly to the resource text, with no separator.
            return CreateExceptionItems(Resources.Strings.ROSExceptionAlertMessageRetrieveData + ex.Message);
        }
        
        /// <summary>
        /// Both other overloads end here and yield a one-element array: a caption-styled message
        /// next to the alert icon.
        /// </summary>
        protected ROSDetailsExceptionViewModel[] CreateExceptionItems(string message)
        {
            return new []
            {
                  new ROSDetailsExceptionViewModel
                    {
                        Message = new LabelViewModel
                        {
                            FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft,
                            Text = message
                        },
                        Icon = new IconViewModel
                        {
                            IconName = "con_alert_m",
                            NormalColor = PelnoDor.Empty,
                        }
                    }
            };
        }
        protected object[] CreateLoadingItems()
        {
            return new object[]
            {
                new LoadingViewModel
                {
                    Message = Resources.Strings.RemoteOptimizationRFXDetailsLoadingMessage,
                }
            };
        }
    }
}
