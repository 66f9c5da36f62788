using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The launcher as Main runs it, in this process on a thread of its own, with its data in a new
/// folder; the test reaches its private members by reflection and answers its dialogs.
/// </summary>
sealed class Session : IDisposable
{
    public static readonly Type Launcher = Type.GetType("Launcher, Launcher", true);
    public const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public readonly string Data = Folder();
    public Form Window;
    readonly Thread ui;

    /// <summary>Unless told otherwise, waits until the window has started the ledger.</summary>
    public Session(bool started = true)
    {
        Environment.SetEnvironmentVariable("AMANA_DATA", Data);
        ui = new Thread(() => Static("Main", new object[] { new string[0] }));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Until(() => (Window = Forms().FirstOrDefault(f => f.GetType() == Launcher)) != null);
        if (started) Until(() => On(() => Field<Label>("status").Text) != "");
    }

    public static string Folder()
    {
        string path = Path.Combine(Path.GetTempPath(), "amana-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static object Static(string name, params object[] args) { return Launcher.GetMethod(name, Members).Invoke(null, args); }

    public static void Until(Func<bool> done, int seconds = 60)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
            Assert.True(DateTime.Now < end, "timed out");
    }

    public static Form[] Forms() { return Application.OpenForms.Cast<Form>().ToArray(); }

    public T On<T>(Func<T> action) { return (T)Window.Invoke(action); }

    public void Post(Action action) { Window.BeginInvoke(action); }

    public T Field<T>(string name) { return (T)Launcher.GetField(name, Members).GetValue(Window); }

    public object Call(string name, params object[] args) { return On(() => Launcher.GetMethod(name, Members).Invoke(Window, args)); }

    public string Script(string code) { return On(() => Field<WebView2>("ledgerView").ExecuteScriptAsync(code).Result); }

    public static Control[] All(Control root)
    {
        return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray();
    }

    public static Control Find(Control root, string text) { return All(root).FirstOrDefault(c => c.Text == text); }

    /// <summary>Clicks a button, or a page link as the view shows it.</summary>
    public static int Click(Control control)
    {
        var link = control as LinkLabel;
        if (link == null) ((Button)control).PerformClick();
        else typeof(LinkLabel).GetMethod("OnLinkClicked", Members).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        return 0;
    }

    public bool Shows(Control root, string text) { return On(() => All(root).Any(c => c.Text.Contains(text))); }

    /// <summary>
    /// Waits for the form titled so, types text into its box, clicks the button and returns its message
    /// once the dialog's own message loop has ended (Mono leaves that loop only when it sees a later message).
    /// </summary>
    public string Answer(string title, string text = null, string button = null)
    {
        Form dialog = null;
        Until(() => (dialog = Forms().FirstOrDefault(f => f.Text == title && f.Visible)) != null, 30);
        string said = On(() =>
        {
            var all = All(dialog);
            if (text != null)
                all.First(c => c is TextBox || c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown).Text = text;
            all.OfType<Button>().First(b => button == null ? new[] { "OK", "Yes", "Open", "Save" }.Contains(b.Text) : b.Text == button).PerformClick();
            return (string)dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(dialog);
        });
        Until(() => !Forms().Contains(dialog) && !dialog.IsHandleCreated, 30);
        return said;
    }

    public static string Get(string url)
    {
        var request = WebRequest.Create(url);
        request.Proxy = null;
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }

    public void Dispose()
    {
        On(() => { foreach (var form in Forms().Reverse()) form.Close(); return 0; });
        Assert.True(ui.Join(30000));
    }
}
