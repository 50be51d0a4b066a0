using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading.Tasks;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;

#if !__ANDROID__
using Newtonsoft.Json;
using System.IO;
using System.Collections.Generic;
#endif

namespace Gandalf.ViewModels.Common
{
    public class HtmlPageViewModel : PageViewModelBase
    {
        private string htmlContent;
#if !__ANDROID__ 
        private static Dictionary<string,string> UrlMapper;
#endif
        public HtmlPageViewModel(string headerTitle, string html64, bool shouldEmbedFontSpecifier = false, bool showFooter = false)
        {
            Initialize(headerTitle, html64, showFooter, shouldEmbedFontSpecifier);
        }

        public void Initialize(string headerTitle, string html64, bool showFooter, bool shouldEmbedFontSpecifier)
        {
            Header = CreateHeader(headerTitle);
            Footer = CreateFooter();

            Footer.ShowView = showFooter;

            var htmlContent = GenerateHtmlContent(html64);

            if (shouldEmbedFontSpecifier)
            {
                string defaultFontName = Resources.CommonConfig.FontName;
                htmlContent = "<font face=\"" + defaultFontName + "\">" + htmlContent + "</font>";
            }


            this.htmlContent = htmlContent;
        }

        public static string MapURL(string url)
        {
#if !__ANDROID__
            // build map first (if not built already)
            if(HtmlPageViewModel.UrlMapper == null)
            {
                Stream stream = typeof(Resources.Strings).GetTypeInfo().Assembly.GetManifestResourceStream("Resources.rewriteurl.json");
				if (stream != null)
				{
					StreamReader reader = new StreamReader(stream);
					HtmlPageViewModel.UrlMapper = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
				}
            }

            if(url.StartsWith("file:///",System.StringComparison.InvariantCulture))
			{
				url = url.Replace("file:///", "");
			}

            string newUrl;
            if(HtmlPageViewModel.UrlMapper != null && HtmlPageViewModel.UrlMapper.TryGetValue(url,out newUrl))
                url = newUrl;

            // if the url is not prefixed with 'http'
            bool hasScheme = System.Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https");
            if(!hasScheme)
                url = "http://" + url;
#endif
            return url;
        }

        protected virtual string GenerateHtmlContent(string html64)
        {
            return html64.DecodeFrom64();
        }

        protected virtual WizardStatusViewModel CreateHeader(string title)
        {
            var header = WizardStatusViewModelFactory.Create(numberOfSteps: 0, iconName: "progress_1");

            header.ShowView = false;
            header.ColorStyle = ColorStyles.Light;
            header.Title.Text = title;
            header.Title.FontStyle = SharedThemeManager.LightTheme.FontStyles.Title;
            header.AddBackButton(this);

            return header;
        }

        protected virtual FooterViewModel CreateFooter()
        {
            return FooterViewModelFactory.CreateFooter(ColorStyles.Light);
        }

        protected override ObservableCollection<PageElementViewModel> Elements => PageElements;

        protected override Task<PageElementViewModel[]> CreateItemsAsync()
        {
            var elements = new PageElementViewModel[]
            {
                // Top Shelf.
                new DividerPageElementViewModel
                {
                    Height = 10,
                    IndentationLevel = -1,
                    BackgroundColor = RosStylingHelper.MessageBackgroundColor
                },

                // Content
                HtmlMessagePageElementViewModel.CreateDefaultWithText(null, htmlContent)
            };

            return Task.FromResult(elements);
        }
    }
}
