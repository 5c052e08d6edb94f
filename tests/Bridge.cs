using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnlyStream.Tests {
    /* Un dossier de bridge copié de stubs/bridge, avec son port libre et l'exe dans tools/, où
       le launcher tourne dans un AppDomain qui a ce dossier pour base. stubs/bin passe en tête du
       PATH ; les tâches et appels des stand-ins restent dans Host, les raccourcis dans Desktop. */
    sealed class Bridge : IDisposable {
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly string Root, Host, Desktop;
        public readonly int Port;
        readonly bool admin;
        public Tray Tray;
        public string Balloon;

        static Bridge() {
            // The ':' separator is the Unix form, and the static constructor runs once per
            // process, so stubs/bin stays in front for every test.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public Bridge(bool admin = false, string password = "secret") {
            this.admin = admin;
            string dir = Path.Combine(Path.GetTempPath(), "bridge-test-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(dir, "bridge");
            Host = Path.Combine(dir, "host");
            Desktop = Directory.CreateDirectory(Path.Combine(dir, "Desktop")).FullName;
            // These variables are process-wide and every Bridge overwrites them, which is why test
            // parallelization is disabled for the assembly.
            Environment.SetEnvironmentVariable("WINSTUB_DIR", Host);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            string stub = Path.Combine(Repo, "stubs", "bridge");
            // Each stub file keeps its path relative to stubs/bridge; the +1 drops the leading
            // separator.
            foreach (string f in Directory.GetFiles(stub, "*", SearchOption.AllDirectories)) Write(f.Substring(stub.Length + 1), File.ReadAllText(f));
            // Port 0 lets the system pick a free loopback port, and the listener is stopped at
            // once so the service can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // With a null password the clientPassword key is left out entirely. Backslashes are
            // escaped first so the ones added for quotes are not doubled: a"b becomes a\"b.
            Write("config/config.json", "{ \"port\": " + Port + (password == null ? "" : ", \"clientPassword\": \""
                + password.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"") + " }");
            Directory.CreateDirectory(Path.Combine(Root, "tools"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OnlyStreamBridgeLauncher.exe"), Path.Combine(Root, "tools", "OnlyStreamBridgeLauncher.exe"));
            if (admin) Write("data/launcher.json", "{ \"adminMenu\": true }");
        }

        public void Write(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, path)));
            File.WriteAllText(Path.Combine(Root, path), text);
        }

        // Program.Main avec pour base Root/exeDir, comme l'exe posé là.
        public Tray Start(string exeDir = "tools") {
            // With exeDir "" the base is Root followed by a bare "/", as when the exe sits in the
            // root.
            var domain = AppDomain.CreateDomain("launcher", null, new AppDomainSetup { ApplicationBase = Root + "/" + exeDir });
            // Tray is a MarshalByRefObject, so this returns a proxy and every call on it runs
            // inside the launcher's domain.
            var tray = (Tray)domain.CreateInstanceFromAndUnwrap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OnlyStreamBridgeLauncher.Tests.dll"), typeof(Tray).FullName);
            Balloon = tray.Start();
            Assert.NotNull(Balloon);
            return Tray = tray;
        }

        public string Log(string exeDir = "") {
            string p = Path.Combine(Root, exeDir, "data", "logs", "watchdog.log");
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        public int Count(string text) { return Regex.Matches(Log(), Regex.Escape(text)).Count; }

        // PID du nième "Service démarré" du journal.
        public int ServicePid(int nth = 1) {
            // The nth start is awaited before indexing; nth counts from 1.
            Assert.True(Tray.Wait(() => Count("Service démarré") >= nth), Log());
            return int.Parse(Regex.Matches(Log(), @"Service démarré \(PID (\d+)\)")[nth - 1].Groups[1].Value);
        }

        // Code HTTP du service, 0 sans réponse.
        public int Status(string method, string path) {
            try {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
                req.Method = method;
                req.Timeout = 3000;
                if (method == "POST") req.ContentLength = 0;
                using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode;
            } catch (WebException e) {
                // Error statuses arrive as a WebException that carries a response; a timeout or
                // refused connection has none and gives 0.
                return e.Response is HttpWebResponse r ? (int)r.StatusCode : 0;
            }
        }

        public bool Close() {
            // Only the end-user label ends with an ellipsis, because only that menu asks for
            // confirmation before closing.
            Tray.Click(admin ? "Fermer le bridge (arrêt complet)" : "Fermer le bridge (arrêt complet)…");
            if (!admin) Tray.Answer("Yes");
            return Tray.Ended(10000);
        }

        // Ferme le launcher encore ouvert (et son service), puis efface le dossier du test.
        public void Dispose() {
            // Ended(0) checks without waiting, so only a launcher still running is closed.
            if (Tray != null && !Tray.Ended(0)) Close();
            // This removes the whole per-test folder that holds bridge, host and Desktop.
            try { Directory.Delete(Path.GetDirectoryName(Root), true); } catch { }
        }
    }

    /* Le launcher dans son AppDomain : lancé par Program.Main, son icône retrouvée par la bulle
       de démarrage, ses menus cliqués et ses fenêtres répondues depuis le thread du test. */
    public class Tray : MarshalByRefObject {
        Thread ui;
        Control window;
        NotifyIcon icon;

        // Rend le texte de la bulle de démarrage, null si elle ne vient pas.
        public string Start() {
            Launch();
            if (!Wait(() => Balloons() != "", 10000)) return null;
            Form balloon = Forms().First(f => f.GetType().Name == "BalloonWindow");
            // The private owner fields lead from the balloon to the hidden window, and from that
            // window to its NotifyIcon.
            window = Control.FromHandle((IntPtr)Field(balloon, "owner"));
            icon = (NotifyIcon)Field(window, "owner");
            return balloon.Text;
        }

        // Program.Main sur un thread STA ; le GC après sa fin libère le nom du mutex.
        void Launch() {
            ui = new Thread(() => {
                // Main is static, non-public and takes no arguments, so it is reached through
                // reflection.
                Assembly.Load("OnlyStreamBridgeLauncher").GetType("OnlyStream.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        // Un second Program.Main dans le même processus : rend son message s'il se termine ensuite.
        public string StartAgain() {
            // The first thread is restored afterwards so that Ended and Close keep following the
            // first launcher.
            Thread first = ui;
            Launch();
            string message = Answer("OK");
            bool ended = ui.Join(5000);
            ui = first;
            return ended ? message : null;
        }

        public string Balloons() {
            return string.Join("\n", Forms().Where(f => f.GetType().Name == "BalloonWindow").Select(f => Field(f, "title") + " : " + f.Text));
        }

        public bool Ended(int ms) { return ui.Join(ms); }
        public bool Visible { get { return icon.Visible; } }
        public string Text { get { return icon.Text; } }
        public int Argb(int x, int y) { return icon.Icon.ToBitmap().GetPixel(x, y).ToArgb(); }
        public string[] Menu() { return icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray(); }

        public void Click(string item) {
            // Single throws when no item, or more than one, has this text.
            ToolStripItem it = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == item);
            // BeginInvoke does not wait, so a modal box opened by the click does not block the
            // test thread.
            window.BeginInvoke(new Action(() => it.PerformClick()));
        }

        public void DoubleClick() {
            // OnDoubleClick is protected; raising it through reflection stands in for a real
            // double-click.
            MethodInfo raise = typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
            window.BeginInvoke(new Action(() => raise.Invoke(icon, new object[] { EventArgs.Empty })));
        }

        // Attend une fenêtre qui porte ce bouton (null : n'importe lequel), y tape le texte
        // éventuel, clique le bouton, attend qu'elle se ferme et rend son message ; null si
        // aucune ne vient.
        public string Answer(string button, string typed = null, int ms = 10000) {
            Button b = null;
            // b is assigned inside the predicate, and it holds the first matching button across
            // all open forms.
            if (!Wait(() => (b = Forms().SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(x => button == null || x.Text == button)) != null, ms)) return null;
            Form form = b.FindForm();
            // Message boxes keep their text in msgbox_text; other forms fall back to their first
            // label.
            string message = (string)Field(form, "msgbox_text") ?? form.Controls.OfType<Label>().First().Text;
            form.Invoke(new Action(() => {
                foreach (TextBox t in form.Controls.OfType<TextBox>()) t.Text = typed;
                b.PerformClick();
            }));
            // La boucle modale de la fenêtre se termine peu après : un clic suivant tomberait
            // dedans, et Mono ne sortirait plus de Application.Run sur ExitThread.
            Wait(() => !Forms().Contains(form), 5000);
            Thread.Sleep(300);
            return message;
        }

        public static bool Wait(Func<bool> done, int ms = 15000) {
            // The condition is checked before the deadline, so it is always evaluated at least
            // once, then every 100 ms.
            for (var end = DateTime.Now.AddMilliseconds(ms); !done(); Thread.Sleep(100)) {
                if (DateTime.Now > end) return false;
            }
            return true;
        }

        static Form[] Forms() {
            // The UI thread can change OpenForms while it is enumerated; an empty result makes the
            // caller poll again.
            try { return Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { return new Form[0]; }
        }

        static object Field(object o, string name) {
            FieldInfo f = o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            return f == null ? null : f.GetValue(o);
        }
    }
}
