/*
 * One Harness serves every test class in the "app" collection, and test parallelism is off because
 * they share it. The constructor starts the Python stub on a port the OS picks, reads the address
 * it prints and points the program's API variables at it. It then starts an STA thread that
 * creates ClockForm and runs a message loop. Tests reach that form through Ui and Until, reach
 * private members through Call, Get and Set, and use Stub, Run and Click for the stub, the built
 * program and the mouse. Dispose closes the form and kills the stub.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaVan.Tests
{
    // The whole run shares one stand-in server (stubs/server.py on a free port of this machine)
    // and one UI thread with the program's own ClockForm, as TrayApp builds it.
    public sealed class Harness : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Base;
        readonly Process stub;
        readonly Thread ui;
        internal ClockForm Clock;

        public Harness()
        {
            // Cleared before the stub starts, so the child process doesn't inherit an earlier
            // value.
            Environment.SetEnvironmentVariable("RALLAVAN_API", null);
            stub = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "server.py") + "\" --port 0")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // --port 0 lets the OS choose a free port. ReadLine blocks until the stub prints its
            // address, so the server is up before tests run.
            string line = stub.StandardOutput.ReadLine();           // listening on http://127.0.0.1:PORT/
            // Keeps everything from "http" on, dropping the words before the URL.
            Base = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
            Environment.SetEnvironmentVariable("RALLAVAN_API", Base);
            // The support API is served by the same stub under soporte/.
            Environment.SetEnvironmentVariable("RALLAVAN_SOPORTE_API", Base + "soporte/");
            var ready = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                Clock = new ClockForm();
                // Reading Handle creates the window on this thread, so the Invoke calls in Ui
                // marshal here. ready is set only after that.
                IntPtr handle = Clock.Handle;
                ready.Set();
                // A message loop with no main form. It is a background thread, so it doesn't keep
                // the test process alive.
                Application.Run();
            });
            // WinForms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.Wait();
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        // Runs on the UI thread, where the program's events and continuations run too.
        public T Ui<T>(Func<T> f) { return (T)Clock.Invoke(f); }
        /// <summary>
        /// Invoke blocks until the delegate finishes and rethrows its exception to the caller.
        /// </summary>
        public void Ui(Action a) { Clock.Invoke(a); }

        // Waits for a condition while the UI thread goes on.
        public void Until(Func<bool> condition, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            // The condition is checked on the UI thread every 20 ms. In between, that thread keeps
            // processing messages and continuations.
            while (!Ui(condition))
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException();
                Thread.Sleep(20);
            }
        }

        public string Login(string email, string password)
        {
            // Started on the UI thread and polled rather than waited on, so its awaits can resume
            // there.
            var task = Ui(() => Session.LoginAsync(email, password));
            Until(() => task.IsCompleted);
            // null on success, otherwise the message the form would show.
            return task.Result;
        }

        public void Logout() { Ui(() => Session.Logout("test")); }

        // A field of the program's ClockForm.
        public object Field(string name) { return Get(Clock, name); }

        // The row of a panel's cards with the given label.
        public object Row(string cards, string label)
        {
            // The first row with a matching label, across all the panel's cards, is returned.
            foreach (object card in (Array)Field(cards))
                foreach (object row in (Array)Get(card, "Rows"))
                    if ((string)Get(row, "Label") == label) return row;
            throw new ArgumentException(label);
        }

        /// <summary>
        /// Calls the button's Click delegate directly, with no mouse events, unlike Click below.
        /// </summary>
        public void Press(object button) { Ui(() => ((Action)Get(button, "Click"))()); }

        // A click where a person would click: the middle of one of the form's buttons, through its mouse events.
        public void Click(string button)
        {
            Ui(() =>
            {
                var r = (System.Drawing.RectangleF)Get(Get(Clock, button), "Bounds");
                float scale = (float)Get(Clock, "scale");
                // Centre in unscaled units times scale. For example, bounds (10, 20, 100, 30) at
                // scale 1.5 give (90, 52).
                var e = new MouseEventArgs(MouseButtons.Left, 1, (int)((r.Left + r.Width / 2) * scale), (int)((r.Top + r.Height / 2) * scale), 0);
                // The move comes before down and up so the form's hover state is set as a real
                // pointer would set it.
                Call(Clock, "OnMouseMove", e);
                Call(Clock, "OnMouseDown", e);
                Call(Clock, "OnMouseUp", e);
            });
        }

        // The built program, run as a person runs it; its exit code.
        public int Run(string args, int ms = 60000)
        {
            // Runs the exe from the test output folder under mono. args are appended as they are,
            // so callers quote them.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RallaVan.exe") + "\" " + args)
                { UseShellExecute = false });
            if (!p.WaitForExit(ms)) { p.Kill(); throw new TimeoutException(args); }
            return p.ExitCode;
        }

        // The stub's own inspection and agent calls.
        public Dictionary<string, object> Stub(string method, string path, string body = null)
        {
            using (var web = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            {
                // A body starting with "{" is sent as JSON; anything else, including no body, is
                // sent as form data.
                web.Headers[HttpRequestHeader.ContentType] = body != null && body.StartsWith("{")
                    ? "application/json" : "application/x-www-form-urlencoded";
                // Any method other than GET goes through UploadString, which sends a POST.
                string text = method == "GET" ? web.DownloadString(Base + path) : web.UploadString(Base + path, body ?? "");
                // null when the reply isn't a JSON object.
                return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            }
        }

        // The program's private parts, reached the way its own handlers reach them.
        public static object Call(object target, string name, params object[] args)
        {
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = target as Type ?? target.GetType();
            // The first method with a matching name and parameter count wins. Static methods are
            // called when target is a Type, and by-ref results are written back into args.
            foreach (MethodInfo m in type.GetMethods(flags))
                if (m.Name == name && m.GetParameters().Length == args.Length)
                    return m.Invoke(target is Type ? null : target, args);
            throw new MissingMethodException(type.Name, name);
        }

        public static object Get(object target, string name)
        {
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = target as Type ?? target.GetType();
            object self = target is Type ? null : target;
            FieldInfo f = type.GetField(name, flags);
            // Fields are tried before properties. If neither exists, GetProperty yields null and
            // the call throws.
            return f != null ? f.GetValue(self) : type.GetProperty(name, flags).GetValue(self);
        }

        public static void Set(object target, string name, object value)
        {
            // Instance fields only; statics and Type targets are not handled here.
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            target.GetType().GetField(name, flags).SetValue(target, value);
        }

        public void Dispose()
        {
            // Errors are swallowed so tear-down goes on. The form is disposed on its own thread.
            try { Ui(() => Clock.Dispose()); } catch (Exception) { }
            try { stub.Kill(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Makes Harness a collection fixture: it is built once and shared by all classes marked
    /// [Collection("app")].
    /// </summary>
    [CollectionDefinition("app")]
    public sealed class AppCollection : ICollectionFixture<Harness> { }
}
