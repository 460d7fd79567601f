/*
 * Drives the app for the host and the tests. The constructor builds the MAUI app on the main
 * thread and opens the first Shell tab. Do parses one text act and performs it on real controls,
 * and Show renders the shown page as lines. Every touch of the UI goes through Main.Run, which
 * queues the work on the main thread and blocks until it ends. The exception is wait, which polls
 * from the caller's thread so that the app's own awaits can keep running on the main thread.
 * Controls are found through Visible, a pre-order walk that skips hidden subtrees and builds list
 * rows from the item template.
 */
using YouTubeDownloaderApp;
using YouTubeDownloaderApp.Stubs;

// The phone around the app: starts it as the MAUI host does, and acts on its real controls the
// way a user's touch would, on the main thread, then shows the page as text.
public sealed class Phone
{
    private Window _window = null!;
    private readonly List<(string Tab, Page Page)> _tabs = new();
    private Page _tab = null!;

    public Phone()
    {
        DeviceStandIns.Install();
        Main.Run(() =>
        {
            var app = MauiProgram.CreateMauiApp();
            _window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(null);
            // The handler is set before the contents below make their pages, since its MauiContext
            // carries the app's services that Shell makes pages from.
            _window.Handler = new WindowHandlerStandIn(app.Services);
            // The first Shell item's sections each give one tab: the section's first content,
            // named by its title.
            foreach (var content in ((Shell)_window.Page!).Items[0].Items.Select(s => s.Items[0]))
                _tabs.Add((content.Title, (Page)((IShellContentController)content).GetOrCreateContent()));
            _tab = _tabs[0].Page;
            _tab.SendAppearing();
        });
    }

    public MainThreadStandIn Main => DeviceStandIns.MainThread;
    /// <summary>
    /// A modal page, such as About, covers the tab until it is popped.
    /// </summary>
    public Page Shown => _window.Navigation.ModalStack.LastOrDefault() ?? _tab;
    public Page Tab(string name) => _tabs.Single(t => t.Tab == name).Page;

    // One act of the user, then the page it leaves shown.
    public string Do(string line)
    {
        var verb = line.Split(' ')[0];
        // For example, "copy  " gives verb "copy" and arg " ", and a bare "wait" gives arg "".
        var arg = line.Length > verb.Length ? line[(verb.Length + 1)..] : "";
        // The wait stays off the main thread, because Run blocks until its act ends and sleeping
        // there would stall the awaits the app is busy with.
        if (verb == "wait") WaitIdle();
        else Main.Run(() => Act(verb, arg));
        return Show();
    }

    private void Act(string verb, string arg)
    {
        switch (verb)
        {
            case "type":
                Visible(Shown).OfType<Entry>().Single().Text = arg;
                break;
            case "copy":
                DeviceStandIns.Clipboard.Text = arg;
                break;
            case "tap" when arg == "page":
                DeviceStandIns.Tap(Visible(Shown).OfType<View>().First(v => v.GestureRecognizers.Count > 0));
                break;
            // A toolbar item with the text wins over a button with the same text.
            case "tap" when Shown.ToolbarItems.FirstOrDefault(t => t.Text == arg) is { } item:
                ((IMenuItemController)item).Activate();
                break;
            case "tap":
                (Visible(Shown).OfType<Button>().FirstOrDefault(b => b.Text == arg) ?? throw new ArgumentException($"no button {arg}")).SendClicked();
                break;
            case "pick":
                var picker = Visible(Shown).OfType<Picker>().Single();
                picker.SelectedIndex = picker.Items.Contains(arg) ? picker.Items.IndexOf(arg) : throw new ArgumentException($"no quality {arg}");
                break;
            case "tab":
                _tab.SendDisappearing();
                _tab = Tab(arg);
                _tab.SendAppearing();
                break;
            case "refresh":
                Visible(Shown).OfType<RefreshView>().Single().IsRefreshing = true;
                break;
            case "open":
                // Rows are counted from one, so "open 1" clicks the first visible OPEN button.
                Visible(Shown).OfType<Button>().Where(b => b.Text == "OPEN").ElementAt(int.Parse(arg) - 1).SendClicked();
                break;
            default:
                throw new ArgumentException($"unknown act {verb}");
        }
    }

    // Waits while the app shows that it is busy, up to a minute.
    public void WaitIdle()
    {
        // 1200 polls 50 ms apart make the minute; after that it returns without an error.
        for (var i = 0; i < 1200; i++)
        {
            var busy = true;
            // Only running indicators on the Home tab count, whatever page is shown.
            Main.Run(() => busy = Visible(Tab("Home")).OfType<ActivityIndicator>().Any(a => a.IsRunning));
            if (!busy) return;
            Thread.Sleep(50);
        }
    }

    public string Show()
    {
        var lines = new List<string>();
        Main.Run(() =>
        {
            lines.Add($"== {Shown.Title} ==");
            lines.AddRange(Shown.ToolbarItems.Select(t => $"[{t.Text}]"));
            foreach (var element in Visible(Shown))
            {
                switch (element)
                {
                    case Label { Text.Length: > 0 } label: lines.Add(label.Text); break;
                    case Entry entry: lines.Add($"link: {entry.Text}"); break;
                    case Button button: lines.Add($"[{button.Text}]{(button.IsEnabled ? "" : " (disabled)")}"); break;
                    case Picker picker: lines.Add($"quality: {string.Join(" | ", picker.Items)} -> {picker.SelectedItem}"); break;
                    case ProgressBar bar: lines.Add($"progress: {bar.Progress:P0}"); break;
                    case Image { Source: UriImageSource source }: lines.Add($"thumbnail: {source.Uri}"); break;
                }
            }
        });
        return string.Join(Environment.NewLine, lines);
    }

    // The shown elements in order; a list shows its rows as the platform would make them.
    private static IEnumerable<Element> Visible(Element element)
    {
        // A hidden element hides its whole subtree.
        if (element is VisualElement { IsVisible: false }) yield break;
        yield return element;
        var children = element is CollectionView list ? Rows(list) : ((IVisualTreeElement)element).GetVisualChildren().Cast<Element>();
        foreach (var child in children)
            foreach (var shown in Visible(child))
                yield return shown;
    }

    private static IEnumerable<Element> Rows(CollectionView list)
    {
        var items = list.ItemsSource.Cast<object>().ToList();
        // With no items, the EmptyView, taken as an element, stands in place of the rows.
        if (items.Count == 0) return [(Element)list.EmptyView];
        return items.Select(item =>
        {
            // Rows are made anew from the template each time the sequence is walked.
            var row = (View)list.ItemTemplate.CreateContent();
            row.BindingContext = item;
            return (Element)row;
        });
    }
}
