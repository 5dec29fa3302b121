/*
 * Runs a WPF app whose one window is filled by a WebView2 control that exposes a CsharpWebBridge
 * bound to that window to page script.
 */
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace PlaylistGrab;

/// <summary>The program's start: one window whose web view hosts the bridge.</summary>
public class App : Application
{
    [STAThread]
    public static void Main() => new App().Run(new MainWindow());
}

public class MainWindow : Window
{
    public MainWindow()
    {
        var webView = new WebView2();
        Content = webView;
        webView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            // Registration waits for this event because CoreWebView2 is null until initialization
            // ends. If initialization fails, page script gets no bridge.
            if (e.IsSuccess) webView.CoreWebView2.AddHostObjectToScript(nameof(CsharpWebBridge), new CsharpWebBridge(this));
        };
        _ = webView.EnsureCoreWebView2Async();
    }
}
