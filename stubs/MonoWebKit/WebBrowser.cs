// Stand-in for a browser engine of Mono's WebBrowser (loaded with MONO_BROWSER_ENGINE=webkit): it draws nothing, and
// Go(url) requests the page so that the server sees it.
using System;
using System.Net;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
  public class WebBrowser : IWebBrowser, INavigation
  {
    public bool Load(IntPtr handle, int width, int height) => true;
    public bool Initialized => true;
    public INavigation Navigation => this;
    public void Go(string url)
    {
      try { new WebClient().DownloadString(url); }
      catch (WebException) { }
    }
    public void Go(string url, LoadFlags flags) => Go(url);
    /// <summary>
    /// Document and Window are always null and no event is ever raised, so LoadFinished never
    /// fires; a real engine exposes the loaded page and raises the load events around each
    /// navigation.
    /// </summary>
    public IDocument Document => null;
    public IWindow Window => null;
    public bool Offline { get; set; }
    public bool CanGoBack => false;
    public bool CanGoForward => false;
    public int HistoryCount => 0;
    public bool Back() => false;
    public bool Forward() => false;
    public void Go(int index) { }
    public void Go(int index, bool relative) { }
    public void Home() { }
    public void Reload() { }
    public void Reload(ReloadOption option) { }
    public void Stop() { }
    public void Activate() { }
    public void Deactivate() { }
    public void ExecuteScript(string script) { }
    public void FocusIn(FocusOption focus) { }
    public void FocusOut() { }
    public void Render(byte[] data) { }
    public void Render(string html) { }
    public void Render(string html, string uri, string contentType) { }
    public void Resize(int width, int height) { }
    public void Shutdown() { }
    public event AlertEventHandler Alert;
    public event ContextMenuEventHandler ContextMenuShown;
    public event CreateNewWindowEventHandler CreateNewWindow;
    public event EventHandler Focus;
    public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
    public event LoadCommitedEventHandler LoadCommited;
    public event LoadFinishedEventHandler LoadFinished;
    public event LoadStartedEventHandler LoadStarted;
    public event NavigationRequestedEventHandler NavigationRequested;
    public event ProgressChangedEventHandler ProgressChanged;
    public event SecurityChangedEventHandler SecurityChanged;
    public event StatusChangedEventHandler StatusChanged;
  }
}
