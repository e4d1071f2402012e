// Stand-in for what the UWP XAML compiler makes of MainPage.xaml. That compiler comes only with
// Visual Studio on Windows, and the project compiles this file only where it is absent: the page's
// named elements as fields, and InitializeComponent loading MainPage.xaml and finding each name;
// and the compiler's type information for the app, which knows no types here, where no XAML loads.
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Markup;

namespace Teltetec
{
    partial class MainPage
    {
        private Grid webContent;
        private Button tabButton1;
        private Button tabButton2;
        private Button tabButton3;
        private Button tabButton4;
        private Microsoft.UI.Xaml.Controls.WebView2 webView;
        private bool contentLoaded;

        public void InitializeComponent()
        {
            if (contentLoaded)
            {
                return;
            }

            contentLoaded = true;
            Application.LoadComponent(this, new Uri("ms-appx:///MainPage.xaml"), ComponentResourceLocation.Application);
            webContent = (Grid)FindName("webContent");
            tabButton1 = (Button)FindName("tabButton1");
            tabButton2 = (Button)FindName("tabButton2");
            tabButton3 = (Button)FindName("tabButton3");
            tabButton4 = (Button)FindName("tabButton4");
            webView = (Microsoft.UI.Xaml.Controls.WebView2)FindName("webView");
        }
    }
}

namespace Teltetec.TeltetecApp_XamlTypeInfo
{
    public sealed class XamlMetaDataProvider : IXamlMetadataProvider
    {
        public IXamlType GetXamlType(Type type)
        {
            return null;
        }

        public IXamlType GetXamlType(string fullName)
        {
            return null;
        }

        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return Array.Empty<XmlnsDefinition>();
        }
    }
}
