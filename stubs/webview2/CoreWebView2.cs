// Stand-in for the Core types of the Microsoft.Web.WebView2 package that the program names (see
// WebView2.cs beside this file): there is no browser runtime here, so creating an environment fails
// with WebView2RuntimeNotFoundException, as on a PC without the runtime, and no CoreWebView2 is ever
// made. The remaining types carry only the members the program's code uses.
namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException() : base("이 컴퓨터에는 WebView2 런타임(내장 브라우저)이 없습니다.") { }
}

public class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException());
}

public class CoreWebView2
{
    private CoreWebView2() { }

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs>? ScriptDialogOpening;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public void Navigate(string uri) => throw new WebView2RuntimeNotFoundException();
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromException<string>(new WebView2RuntimeNotFoundException());
}

public class CoreWebView2Settings
{
    /// <summary>
    /// Starts true here; in WebView2, password autosave is off by default.
    /// </summary>
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; } = "";
    public bool Handled { get; set; }
}

public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }

public class CoreWebView2Deferral
{
    /// <summary>
    /// Empty here; in WebView2, Complete resumes the deferred event.
    /// </summary>
    public void Complete() { }
}

public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
{
    public string Message { get; } = "";
    public string DefaultText { get; } = "";
    public string ResultText { get; set; } = "";
    public CoreWebView2ScriptDialogKind Kind { get; }
    public void Accept() { }
    public CoreWebView2Deferral GetDeferral() => new();
}

public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

public class CoreWebView2DownloadOperation
{
    public string ResultFilePath { get; } = "";
    public CoreWebView2DownloadState State { get; }
    public event EventHandler<object>? StateChanged;
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public string ResultFilePath { get; set; } = "";
    public bool Handled { get; set; }
    public CoreWebView2DownloadOperation DownloadOperation { get; } = new();
}
