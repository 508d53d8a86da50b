using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using ApiStub;
using SAMPLauncher;
using SAMPLauncher.Core;

// LauncherEnvironment, SAMP's saved game path and the Mono registry are process-global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAMPLauncher.Tests;

/// <summary>
/// Base of every test: one in-process stub for the whole run, reset to data.json before each
/// test, with the launcher pointed at it; the saved game path is cleared afterwards.
/// </summary>
public abstract class StubTest : IDisposable
{
    private static readonly Lazy<ApiServer> Shared = new Lazy<ApiServer>(() =>
    {
        var server = new ApiServer();
        server.Start();
        return server;
    });

    protected static ApiServer Server => Shared.Value;

    private static readonly int GameServerPort = LauncherEnvironment.GameServerPort;

    protected StubTest()
    {
        Server.Reload();
        PointAt(Server.ApiBaseUrl, Server.BaseUrl);
    }

    protected static void PointAt(string apiBase, string webBase)
    {
        LauncherEnvironment.Mode = "local";
        LauncherEnvironment.ApiBaseUrl = apiBase;
        LauncherEnvironment.WebBaseUrl = webBase;
    }

    /// <summary>An API address on which nothing listens.</summary>
    protected static string ClosedApiUrl() => "http://127.0.0.1:" + ApiServer.GetFreePort() + "/api/";

    protected static async Task<AuthResponse> LoginAsync(string name, string password)
    {
        AuthResponse auth = await ServerAuth.LoginAsync(name, password);
        Assert.True(auth.Success, auth.Message);
        return auth;
    }

    public void Dispose()
    {
        SAMP.ClearLauncherGamePath();
        PointAt(Server.ApiBaseUrl, Server.BaseUrl);
        LauncherEnvironment.GameServerPort = GameServerPort;
    }
}

/// <summary>A temporary GTA folder holding gta_sa.exe and (optionally) the built stand-in samp.exe.</summary>
public sealed class GtaFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gta-" + Guid.NewGuid().ToString("N"));

    public GtaFolder(bool withSamp = true)
    {
        Directory.CreateDirectory(Path);
        File.WriteAllText(In("gta_sa.exe"), "not a real game");
        if (withSamp)
            File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samp.exe"), In("samp.exe"));
    }

    public string In(string relative) => System.IO.Path.Combine(Path, relative);

    /// <summary>Saves this folder as the launcher's game folder.</summary>
    public GtaFolder Save()
    {
        var (saved, message, _) = SAMP.SetLauncherGamePath(Path);
        Assert.True(saved, message);
        return this;
    }

    public void Dispose()
    {
        SAMP.ClearLauncherGamePath();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>
/// MainForm opens its login dialog when first shown; tests log in through LoginAsync instead.
/// </summary>
public sealed class TestMainForm : MainForm
{
    protected override void OnShown(EventArgs e) { }
}

/// <summary>
/// Runs a test body on an STA thread with a WinForms message loop, and answers dialogs that the
/// code under test opens (MessageBox is a Form under Mono too).
/// </summary>
public sealed class Ui
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public MainForm Main { get; private set; }

    /// <summary>Caption and texts of every dialog seen, in order.</summary>
    public List<string> Dialogs { get; } = new List<string>();

    /// <summary>Button texts to click in a dialog, first match wins; a dialog without one is closed.</summary>
    public string[] Answers { get; set; } = { "OK" };

    /// <summary>Text typed into a dialog's empty text boxes before its button is clicked.</summary>
    public string Typed { get; set; }

    /// <summary>
    /// One STA thread runs a message loop for the whole test run (Mono's WinForms does not take
    /// to a second UI thread); each test's body is posted to it.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> Loop = new Lazy<SynchronizationContext>(() =>
    {
        SynchronizationContext context = null;
        Exception failed = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try { context = new WindowsFormsSynchronizationContext(); }
            catch (Exception e) { failed = e; ready.Set(); return; }
            SynchronizationContext.SetSynchronizationContext(context);
            Application.ThreadException += (_, e) => _current?.Fail(e.Exception);
            var answerer = new System.Windows.Forms.Timer { Interval = 100 };
            answerer.Tick += (_, _) => _current?.Answer();
            answerer.Start();
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!ready.Wait(TimeSpan.FromSeconds(60)) || failed != null)
            throw new InvalidOperationException("The UI thread did not start (is there an X display?)", failed);
        return context;
    });

    private static Ui _current;
    private readonly HashSet<Form> _seen = new HashSet<Form>();
    private Exception _error;

    private void Fail(Exception e) => _error ??= e;

    public static void Run(Func<Ui, Task> body, bool withForm = true, int timeoutSeconds = 90)
    {
        var ui = new Ui();
        var done = new ManualResetEventSlim();
        _current = ui;
        Loop.Value.Post(async _ =>
        {
            try
            {
                if (withForm)
                {
                    ui.Main = new TestMainForm();
                    ui.Main.Show();
                }
                await body(ui);
            }
            catch (Exception e) { ui.Fail(e); }
            finally
            {
                ui.Main?.Dispose();
                done.Set();
            }
        }, null);
        bool finished = done.Wait(TimeSpan.FromSeconds(timeoutSeconds));
        _current = null;
        if (!finished)
            throw new TimeoutException("UI test did not finish; dialogs seen: " + string.Join(" / ", ui.Dialogs));
        if (ui._error != null)
            ExceptionDispatchInfo.Capture(ui._error).Throw();
    }

    private void Answer()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (f == Main || !f.Visible) continue;
            if (!_seen.Add(f)) { f.Close(); continue; } // clicking did not close it
            Dialogs.Add(Describe(f));
            foreach (TextBox box in Controls(f).OfType<TextBox>().Where(t => Typed != null && t.Text == ""))
                box.Text = Typed;
            Button button = Answers.Select(a => Controls(f).OfType<Button>().FirstOrDefault(b => b.Text == a)).FirstOrDefault(b => b != null);
            if (button != null) button.PerformClick();
            else f.Close();
        }
    }

    /// <summary>The caption, every control's text and (Mono's MessageBox draws it) the message.</summary>
    private static string Describe(Form f)
    {
        var parts = new List<string> { f.Text };
        parts.AddRange(Controls(f).Select(c => c.Text));
        parts.AddRange(f.GetType().GetFields(Members).Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f)));
        return string.Join(" | ", parts.Where(p => !string.IsNullOrEmpty(p)));
    }

    public static IEnumerable<Control> Controls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    public static string Text(Control root) => root == null ? "" : string.Join("\n", Controls(root).Select(c => c.Text));

    /// <summary>Waits (keeping the message loop running) until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what, Func<string> shown = null, int timeoutMs = 20000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("Timed out waiting for " + what + (shown == null ? "" : "; shown: " + shown()));
            await Task.Delay(50);
        }
    }

    /// <summary>Waits until the text shows somewhere under the control that <paramref name="root"/> returns.</summary>
    public static Task UntilText(Func<Control> root, string text) =>
        Until(() => Text(root()).Contains(text), "'" + text + "'", () => Text(root()));

    // ---- the form's private members

    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Members).GetValue(Main);

    public Task Invoke(string method, params object[] args) => (Task)Call(method, args) ?? Task.CompletedTask;

    public async Task<T> Invoke<T>(string method, params object[] args) => await (Task<T>)Call(method, args);

    private object Call(string method, object[] args)
    {
        MethodInfo m = typeof(MainForm).GetMethod(method, Members, null, args.Select(a => a.GetType()).ToArray(), null)
                       ?? throw new MissingMethodException(nameof(MainForm), method);
        try { return m.Invoke(Main, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    /// <summary>Logs in through the form's own LoginAsync; null means success.</summary>
    public async Task Login(string name, string password)
    {
        Assert.Null(await Invoke<string>("LoginAsync", name, password));
        // The 10 s scan poll would answer requests on its own; tests call it themselves.
        Get<System.Windows.Forms.Timer>("_securityPoll").Stop();
    }

    public async Task LoginAdminAndOpenPanel()
    {
        await Login("Admin_Test", "admin123");
        await OpenAdminPanel();
    }

    /// <summary>Clicks the Admin nav and waits for its About page.</summary>
    public async Task OpenAdminPanel()
    {
        Get<Button>("_navAdmin").PerformClick();
        await UntilText(() => Get<Panel>("_adminTabBody"), "Server moderation overview");
    }
}
