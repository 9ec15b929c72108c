// Stand-in for the device's screen and touch: shows the Application's pages as numbered text and turns the
// commands read from standard input into the calls a platform makes on Xamarin.Forms elements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public sealed partial class TextScreen
    {
        readonly Application application;
        readonly Activity activity;
        // Alerts, action sheets and prompts the app is waiting on, newest last.
        readonly List<object> dialogs = new List<object>();
        List<Page> shownPages = new List<Page>();

        /// <summary>Shows the application; the activity (if any) is finished when back leaves the app.</summary>
        public TextScreen(Application application, Activity activity = null)
        {
            if (!Forms.IsInitialized)
                throw new InvalidOperationException("Call Forms.Init (Activity, Bundle) before showing the text screen");
            this.application = application;
            this.activity = activity;
            if (activity == null)
                Looper.MainLooper.NewContext();
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Show(page, args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => Show(page, args));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => Show(page, args));
            Activity.AskUser = AskUser;
        }

        // A dialog of one of this application's pages (popups included) is shown on top.
        void Show(Page page, object dialog)
        {
            Element element = page;
            while (element != null && element != application)
                element = element.Parent;
            if (element != null)
                dialogs.Add(dialog);
        }

        // A system dialog (e.g. a permission question) is shown and answered like an alert.
        Task<bool> AskUser(string question)
        {
            var dialog = new AlertArguments(null, question, "Allow", "Deny");
            Looper.MainLooper.Post(() => dialogs.Add(dialog));
            return dialog.Result.Task;
        }

        /// <summary>True once the app has closed (back from its first page, or it quit or crashed).</summary>
        public bool IsClosed { get; private set; }

        /// <summary>Prints the screen, then runs one command a line until <c>quit</c>, the end of input or the app closing.</summary>
        public void Run(TextReader input, TextWriter output)
        {
            output.WriteLine(Execute("show"));
            string line;
            while (!IsClosed && (line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    output.WriteLine(Execute(line));
                }
                catch (AppStoppedException e)
                {
                    output.WriteLine(e.Message);
                    output.WriteLine(e.InnerException);
                }
            }
        }

        /// <summary>Runs one command on the main thread, waits for the app to settle and returns the screen.</summary>
        public string Execute(string command)
        {
            var looper = Looper.MainLooper;
            // The pages on the screen have appeared before the user acts on them.
            Settle();
            if (!rendered)
                looper.Send(() => Render());
            string error = null;
            looper.Send(() => error = Apply(command.Trim()));
            Settle();
            string screen = null;
            looper.Send(() => screen = Render());
            var crash = looper.TakeCrash();
            if (crash != null)
            {
                IsClosed = true;
                throw new AppStoppedException(crash);
            }
            return error == null ? screen : error + Environment.NewLine + screen;
        }

        // Waits for the app's work to finish, sending Appearing/Disappearing as pages come and go, as a platform does.
        void Settle()
        {
            var looper = Looper.MainLooper;
            for (var round = 0; round < 10; round++)
            {
                looper.WaitIdle(() => dialogs.Count > 0 || PopupStack.Count > 0);
                var changed = false;
                looper.Send(() => changed = SendPageChanges());
                if (!changed)
                    return;
            }
        }

        bool SendPageChanges()
        {
            if (AndroidPlatformServices.QuitRequested || activity != null && activity.IsFinishing)
                IsClosed = true;
            var chain = IsClosed ? new List<Page>() : Chain(RootPage());
            // A page gets its renderer when shown: from then on its alerts reach the screen.
            foreach (var page in chain.Concat(PopupStack))
                page.IsPlatformEnabled = true;
            LayOut(chain.LastOrDefault());
            LayOut(PopupStack.LastOrDefault());
            if (chain.SequenceEqual(shownPages))
                return false;
            for (var i = shownPages.Count - 1; i >= 0; i--)
                if (!chain.Contains(shownPages[i]))
                    shownPages[i].SendDisappearing();
            var old = shownPages;
            shownPages = chain;
            foreach (var page in chain.Where(p => !old.Contains(p)))
                page.SendAppearing();
            return true;
        }

        // The shown page fills the screen: its views get their renderers and the page is laid out, as the platform does.
        static void LayOut(Page page)
        {
            if (page == null)
                return;
            foreach (var view in page.Descendants().OfType<VisualElement>())
                view.IsPlatformEnabled = true;
            // The shown page always gets the whole scaled screen, whereas on a device the status
            // bar and a navigation bar or tab bar take part of that area.
            var screen = new Rectangle(Point.Zero, Device.Info.ScaledScreenSize);
            if (page.Bounds != screen)
                page.Layout(screen);
            else
                page.ForceLayout();
        }

        // The shown page and the tabbed, navigation and flyout pages around it, outermost first.
        static List<Page> Chain(Page page)
        {
            var chain = new List<Page>();
            while (page != null)
            {
                chain.Add(page);
                if (page is TabbedPage tabbedPage)
                    page = tabbedPage.CurrentPage;
                else if (page is NavigationPage navigation)
                    page = navigation.CurrentPage;
                else if (page is FlyoutPage flyout)
                    page = flyout.IsPresented ? flyout.Flyout : flyout.Detail;
                else
                    break;
            }
            return chain;
        }

        Page RootPage()
        {
            var main = application.MainPage;
            return main?.Navigation.ModalStack.LastOrDefault() ?? main;
        }

        string Apply(string command)
        {
            var space = command.IndexOf(' ');
            var verb = space < 0 ? command : command.Substring(0, space);
            var rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            if (IsClosed)
                return "the app is closed";
            switch (verb)
            {
                case "":
                case "show":
                    return null;
                case "answer":
                    return Answer(rest);
                case "back":
                    return Back();
                case "tab":
                    return Tab(rest);
                case "tool":
                    return Tool(rest);
                case "tap":
                    return Tap(rest);
                case "hold":
                    return Tap(rest, true);
                case "type":
                    return Type(rest);
                case "pick":
                    return Pick(rest);
                case "refresh":
                    return Refresh();
                case "scan":
                    return Scan(rest);
                case "offline":
                case "online":
                    return SetConnected(verb == "online");
                default:
                    return $"unknown command '{verb}': tap N [X Y], hold N [X Y], type N TEXT, pick N ITEM, tab N, tool N, back, answer TEXT, refresh, scan TEXT, offline, online, show, quit";
            }
        }

        string Answer(string text)
        {
            if (dialogs.Count == 0)
                return "no alert to answer";
            var dialog = dialogs[dialogs.Count - 1];
            var buttons = Buttons(dialog);
            var button = buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase));
            switch (dialog)
            {
                case AlertArguments alert when button != null:
                    alert.SetResult(button == alert.Accept);
                    break;
                case ActionSheetArguments sheet when button != null:
                    sheet.SetResult(button);
                    break;
                case PromptArguments prompt:
                    // A prompt's buttons answer as they say; any other text is typed in and accepted.
                    prompt.SetResult(button == prompt.Cancel ? null : button == prompt.Accept ? prompt.InitialValue ?? "" : text);
                    break;
                default:
                    return $"no button '{text}': {string.Join(", ", buttons)}";
            }
            dialogs.Remove(dialog);
            return null;
        }

        static List<string> Buttons(object dialog)
        {
            switch (dialog)
            {
                case AlertArguments alert:
                    return new[] { alert.Accept, alert.Cancel }.Where(b => b != null).ToList();
                case ActionSheetArguments sheet:
                    return (sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null).ToList();
                case PromptArguments prompt:
                    return new[] { prompt.Accept, prompt.Cancel }.Where(b => b != null).ToList();
                default:
                    return new List<string>();
            }
        }

        string Back()
        {
            // Back closes an open dialog first, as the cancel button would.
            if (dialogs.Count > 0)
            {
                var dialog = dialogs[dialogs.Count - 1];
                dialogs.Remove(dialog);
                (dialog as AlertArguments)?.SetResult(false);
                (dialog as ActionSheetArguments)?.SetResult((dialog as ActionSheetArguments).Cancel);
                (dialog as PromptArguments)?.SetResult(null);
                return null;
            }
            if (PopupBack())
                return null;
            var root = RootPage();
            if (root == null || root.SendBackButtonPressed())
                return null;
            if (application.MainPage.Navigation.ModalStack.Count > 0)
            {
                application.MainPage.Navigation.PopModalAsync();
                return null;
            }
            activity?.Finish();
            IsClosed = true;
            return null;
        }

        string Tab(string number)
        {
            var index = Number(number, tabs.Count);
            if (index < 0)
                return $"no tab {number}";
            tabbed.CurrentPage = tabs[index];
            return null;
        }

        string Tool(string number)
        {
            var index = Number(number, tools.Count);
            if (index < 0)
                return $"no toolbar item {number}";
            if (!tools[index].IsEnabled)
                return $"toolbar item {number} is disabled";
            ((IMenuItemController)tools[index]).Activate();
            return null;
        }

        string Type(string arguments)
        {
            var parts = arguments.Split(new[] { ' ' }, 2);
            var index = Number(parts[0], views.Count);
            var text = parts.Length > 1 ? parts[1] : "";
            switch (index < 0 ? null : views[index])
            {
                case Entry entry:
                    // The text is replaced in one step, raising one TextChanged, and Completed is
                    // always sent; on a device the text changes key by key, and Completed waits
                    // for the user to finish.
                    entry.Text = text;
                    entry.SendCompleted();
                    return null;
                case Editor editor:
                    editor.Text = text;
                    editor.SendCompleted();
                    return null;
                case SearchBar search:
                    search.Text = text;
                    ((ISearchBarController)search).OnSearchButtonPressed();
                    return null;
                case EntryCell cell:
                    cell.Text = text;
                    cell.SendCompleted();
                    return null;
                default:
                    return $"no text field {parts[0]}";
            }
        }

        string Pick(string arguments)
        {
            var parts = arguments.Split(new[] { ' ' }, 2);
            var index = Number(parts[0], views.Count);
            var item = parts.Length > 1 ? parts[1] : "";
            switch (index < 0 ? null : views[index])
            {
                case Picker picker:
                    var found = picker.Items.ToList().FindIndex(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));
                    if (found < 0)
                        return $"no item '{item}': {string.Join(", ", picker.Items)}";
                    picker.SelectedIndex = found;
                    return null;
                case DatePicker date when DateTime.TryParse(item, out var day):
                    date.Date = day.Date;
                    return null;
                case TimePicker time when TimeSpan.TryParse(item, out var clock):
                    time.Time = clock;
                    return null;
                default:
                    return $"nothing to pick '{item}' from at {parts[0]}";
            }
        }

        string Refresh()
        {
            foreach (var element in ShownElements())
            {
                if (element is ListView list && list.IsPullToRefreshEnabled && list.RefreshAllowed)
                {
                    list.BeginRefresh();
                    return null;
                }
                // Pulling a RefreshView sets IsRefreshing, which runs its Command.
                if (element is RefreshView refreshView && refreshView.IsEnabled && refreshView.Command != null)
                {
                    refreshView.IsRefreshing = true;
                    return null;
                }
            }
            return "nothing to refresh";
        }

        // The QR scanner's renderer stand-in: the first shown view with a QrScanResult event reads TEXT.
        string Scan(string text)
        {
            foreach (var element in ShownElements())
            {
                if (element.GetType().GetEvent("QrScanResult") != null)
                {
                    RaiseEvent(element, "QrScanResult", text, "OnScanned");
                    return null;
                }
            }
            return "no QR scanner on the screen";
        }

        static int Number(string text, int count) => int.TryParse(text, out var n) && n >= 1 && n <= count ? n - 1 : -1;

        sealed class AppStoppedException : Exception
        {
            public AppStoppedException(Exception cause) : base("The app stopped: " + cause.Message, cause)
            {
            }
        }
    }
}
