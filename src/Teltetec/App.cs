/*
 * Starts the app: Main sets up COM wrapper support, then starts the XAML application, whose launch
 * handler puts a new Frame in the window, navigates it to MainPage with the launch arguments and
 * activates the window. All XAML type lookups are passed on to the metadata provider field.
 */
using System;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;

namespace Teltetec
{
    public sealed class App : Application, IXamlMetadataProvider
    {
        // What the XAML compiler knows of the app's own types, such as MainPage.xaml's WebView2.
        private readonly TeltetecApp_XamlTypeInfo.XamlMetaDataProvider xamlTypes =
            new TeltetecApp_XamlTypeInfo.XamlMetaDataProvider();

        [STAThread]
        public static void Main(string[] args)
        {
            // This runs before Application.Start so that the WinRT objects it creates use these
            // wrappers.
            WinRT.ComWrappersSupport.InitializeComWrappers();
            Application.Start((p) => new App());
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            Frame rootFrame = new Frame();
            Window.Current.Content = rootFrame;
            rootFrame.Navigate(typeof(MainPage), args.Arguments);
            Window.Current.Activate();
        }

        public IXamlType GetXamlType(Type type)
        {
            return xamlTypes.GetXamlType(type);
        }

        public IXamlType GetXamlType(string fullName)
        {
            return xamlTypes.GetXamlType(fullName);
        }

        public XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return xamlTypes.GetXmlnsDefinitions();
        }
    }
}
