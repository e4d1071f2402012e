// Stand-in for WinUI 2's WebView2 control, Microsoft.UI.Xaml.Controls.WebView2: NuGet does not serve
// the Microsoft.UI.Xaml package here. Only the members that MainPage uses: Width, Height and the
// actual size come from its XAML base class; on Windows EnsureCoreWebView2Async makes a real
// CoreWebView2 with the WebView2 package's CoreWebView2Environment, hosted in the app's window
// over this element.
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Microsoft.UI.Xaml.Controls
{
    public sealed class WebView2 : Grid
    {
        private CoreWebView2Controller controller;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 != null)
            {
                return;
            }

            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync();
            controller = await environment.CreateCoreWebView2ControllerAsync(
                CoreWebView2ControllerWindowReference.CreateFromCoreWindow(Window.Current.CoreWindow));
            CoreWebView2 = controller.CoreWebView2;
            SizeChanged += (sender, args) => UpdateBounds();
            UpdateBounds();
        }

        private void UpdateBounds()
        {
            Point origin = TransformToVisual(Window.Current.Content).TransformPoint(new Point(0, 0));
            controller.Bounds = new Rect(origin.X, origin.Y, ActualWidth, ActualHeight);
        }
    }
}
