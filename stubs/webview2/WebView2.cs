// Stand-in for the WinForms control of the Microsoft.Web.WebView2 package (the Edge browser host).
// The package's own control cannot run under Mono: it needs the Edge WebView2 runtime, which does not
// exist here, and its window procedure calls Windows' BeginPaint on every paint, which fails under
// Mono and reaches the program's error handler each time. This plain control takes its place: it
// keeps the address it is given, and starting the browser fails the way it does on a PC without the
// runtime, so the program's own fallback (opening the page in the default browser) runs.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    /// <summary>The address last set; nothing is loaded.</summary>
    public Uri? Source { get; set; }

    /// <summary>Stays null: no browser core is ever created.</summary>
    public CoreWebView2 CoreWebView2 { get; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) =>
        Task.FromException(new WebView2RuntimeNotFoundException());
}
