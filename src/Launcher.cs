/*
 * Runs a Windows tray icon that keeps a Node.js service (src\bootstrap.js under the install root)
 * running and lets the user act on it from a menu. Main takes a named mutex so only one instance
 * runs. It then hands control to TrayApp, whose constructor finds the root, builds the menu, shows
 * the icon, starts a background watchdog thread and registers a logon scheduled task. The watchdog
 * spawns Node, waits for it to exit and spawns it again, or only polls when something else already
 * listens on the configured port. Menu handlers on the UI thread coordinate with the watchdog
 * through the shared child field and the quitting and restartNow flags, and reach the service over
 * HTTP on 127.0.0.1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/* OnlyStreamBridgeLauncher — icône tray + supervision du service Node. */
namespace OnlyStream {
    static class Program {
        [STAThread]
        static void Main() {
            // The mutex is created already owned; created comes back false when another process in
            // the session holds the same name, which is the only case that shows the message and
            // exits.
            bool created;
            // Anti-doublon : une seule icône tray par session.
            Mutex mutex = new Mutex(true, "OnlyStreamBridgeLauncher", out created);
            if (!created) {
                MessageBox.Show("ONLY STREAM est déjà lancé : cherchez l'icône violette près de l'horloge.",
                                "ONLY STREAM", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayApp());
            // Keeps the mutex referenced until Application.Run returns, so the garbage collector
            // cannot finalize it and release the name while the tray is still running.
            GC.KeepAlive(mutex);
        }
    }

    /// <summary>
    /// Holds the tray icon and its menu, and owns the watchdog thread that supervises the Node
    /// process. Its lifetime ends when a handler calls ExitThread, which makes Application.Run in
    /// Main return.
    /// </summary>
    class TrayApp : ApplicationContext {
        /// <summary>
        /// Shown as the label of the password dialog before a non-admin uninstall, so a client must
        /// pass the service's password check first.
        /// </summary>
        const string UNINSTALL_PROMPT = "Désinstaller complètement ONLY STREAM supprimera définitivement le bridge et vos animations de ce PC.\n\nPour confirmer, entrez le mot de passe de votre espace ONLY STREAM (le même que pour vous connecter à vos animations).\n\nEn cas de difficulté, contactez le support Nordvale au 01 00 00 00 00 ou sur support.example.";
        /// <summary>
        /// Install directory without a trailing separator; every config, data, script and runtime
        /// path is built from it.
        /// </summary>
        readonly string root;
        readonly NotifyIcon tray;
        /// <summary>
        /// Set and cleared by the watchdog thread and read by UI handlers, which copy it into a
        /// local first so it cannot turn null between the HasExited check and KillTree.
        /// </summary>
        Process child;
        /// <summary>
        /// Volatile because the UI thread sets it and the watchdog loop and SleepInterruptible poll
        /// it; once true the watchdog stops respawning.
        /// </summary>
        volatile bool quitting = false;
        /// <summary>
        /// Set by RestartService so the watchdog's 5 s pause after the kill ends at once;
        /// SleepInterruptible clears it.
        /// </summary>
        volatile bool restartNow = false;
        /// <summary>
        /// Only touched on the watchdog thread; it limits the "Node not found" balloon to one per
        /// run of failures and is reset after each successful spawn.
        /// </summary>
        bool nodeMissingNotified = false;
        readonly object logLock = new object();

        public TrayApp() {
            // Racine = dossier de l'exe, ou (s'il n'y est pas) le dossier parent :
            // l'exe sert aussi depuis \tools\.
            root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            // If the exe sits in a subfolder such as tools, bootstrap.js is not under its own
            // folder, so the parent is tried; when neither has it, the exe folder is kept.
            if (!File.Exists(Path.Combine(root, "src", "bootstrap.js"))) {
                string parent = Path.GetFullPath(Path.Combine(root, ".."));
                if (File.Exists(Path.Combine(parent, "src", "bootstrap.js"))) root = parent;
            }
            // Root is later pasted inside quoted command lines; a trailing backslash before a
            // closing quote would be read as an escaped quote by Windows argument parsing.
            root = TrimTrailingSeparator(root);

            // The admin menu adds the dashboard, overlay, restart, a direct quit and an
            // unconfirmed uninstall; the client menu only has the space link, a confirmed quit and
            // a password-gated uninstall.
            bool admin = ReadAdminMenu();
            var menu = new ContextMenuStrip();
            menu.Items.Add("Ouvrir mon espace animations", null, (s, e) => OpenUrl("/client/"));
            if (admin) {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Dashboard administrateur (Nordvale)", null, (s, e) => OpenUrl("/admin/"));
                menu.Items.Add("Ouvrir l'overlay (source OBS)", null, (s, e) => OpenUrl("/overlay/"));
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Redémarrer le service", null, (s, e) => RestartService());
                menu.Items.Add("Fermer le bridge (arrêt complet)", null, (s, e) => Quit());
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Désinstaller complètement…", null, (s, e) => Uninstall());
            } else {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Fermer le bridge (arrêt complet)…", null, (s, e) => ConfirmAndQuit());
                // L'utilisateur final ne peut pas désinstaller sans son mot de passe.
                menu.Items.Add("Désinstaller complètement…", null, (s, e) => {
                    // RequireClientPassword only returns true on an HTTP 200 from the service, and
                    // Uninstall still asks its own yes/no question afterwards.
                    if (RequireClientPassword(UNINSTALL_PROMPT)) Uninstall();
                });
            }
            string doubleClickTarget = admin ? "/admin/" : "/client/";
            tray = new NotifyIcon();
            tray.Icon = MakeIcon();
            tray.Text = admin ? "ONLY STREAM Bridge (admin)" : "ONLY STREAM — Mes animations";
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.DoubleClick += (s, e) => OpenUrl(doubleClickTarget);
            tray.ShowBalloonTip(4000, "ONLY STREAM",
                admin ? "Service en démarrage. Double-clic : dashboard admin."
                      : "Vos animations tournent. Double-clic sur l'icône : votre espace.",
                ToolTipIcon.Info);

            // Background thread, so it does not keep the process alive once ExitThread ends the
            // message loop.
            var thread = new Thread(WatchdogLoop);
            thread.IsBackground = true;
            thread.Start();
            // Runs on the UI thread after the icon is visible; it can block for up to about 25 s
            // (5 s task query plus 20 s PowerShell wait).
            EnsureAutostart();
        }

        // Superviseur : démarre Node, relance en silence s'il plante (boucle infinie).
        // Si le port est déjà pris (service déjà lancé autrement), on ne relance rien :
        // le launcher sert alors de télécommande.
        void WatchdogLoop() {
            // Remembers whether the "existing service" line was already logged, so polling an
            // occupied port logs once per stretch instead of every 5 s.
            bool watching = false;
            while (!quitting) {
                // Probe first: if another process already serves the port, spawning Node would
                // only collide with it, so the loop just checks again every 5 s until the port
                // frees or the launcher quits.
                if (PortInUse()) {
                    if (!watching) { Log("Port " + ReadPort() + " déjà occupé : service existant détecté, le launcher sert de télécommande."); watching = true; }
                    SleepInterruptible(5000);
                    continue;
                }
                watching = false;
                int exit;
                try {
                    // Assigned before WaitForExit so UI handlers can see and kill the running
                    // child while this thread is blocked.
                    child = SpawnNode();
                    Log("Service démarré (PID " + child.Id + ").");
                    nodeMissingNotified = false;
                    child.WaitForExit();
                    exit = child.ExitCode;
                    child = null;
                } catch (Exception ex) {
                    child = null;
                    Log("Échec de lancement de Node : " + ex.Message + " — nouvelle tentative dans 30 s.");
                    if (!nodeMissingNotified) {
                        nodeMissingNotified = true;
                        tray.ShowBalloonTip(8000, "ONLY STREAM — Node.js introuvable",
                            "Exécutez scripts\\setup-launcher.ps1 pour installer le runtime portable.", ToolTipIcon.Error);
                    }
                    SleepInterruptible(30000);
                    continue;
                }
                // A quit kills the child, which wakes WaitForExit; returning here avoids logging a
                // restart and sleeping again.
                if (quitting) return;
                Log("Processus arrêté (code " + exit + "), relance dans 5 s...");
                // Normally 5 s; after RestartService the restartNow flag makes this return right
                // away so Node is respawned with no delay.
                SleepInterruptible(5000);
            }
        }

        Process SpawnNode() {
            var psi = new ProcessStartInfo();
            string localNode = Path.Combine(root, "runtime", "node");
            string localExe = Path.Combine(localNode, "node.exe");
            // A portable runtime under the root wins over any system install, and its folder is
            // put first on the child's PATH so commands the service starts resolve to the same
            // node.
            if (File.Exists(localExe)) {
                psi.FileName = localExe;
                psi.EnvironmentVariables["PATH"] = localNode + ";" + Environment.GetEnvironmentVariable("PATH");
            } else {
                psi.FileName = "node"; // fallback : Node installé dans le système
            }
            // Relative path, resolved against WorkingDirectory, which is set to root just below.
            psi.Arguments = Path.Combine("src", "bootstrap.js");
            psi.WorkingDirectory = root;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            var p = Process.Start(psi);
            // The output is redirected and drained by empty handlers, so the child never blocks on
            // a full pipe and no console window appears; the text itself is discarded.
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        void OpenUrl(string pathSuffix) {
            // Passing a URL with the default UseShellExecute opens it in the default browser; the
            // port is re-read from config on each call.
            try { Process.Start("http://127.0.0.1:" + ReadPort() + pathSuffix); }
            catch (Exception ex) { Log("Ouverture du navigateur impossible : " + ex.Message); }
        }

        void RestartService() {
            Process c = child;
            // When this launcher owns the child, killing its tree is enough: the watchdog sees the
            // exit and respawns it.
            if (c != null && !c.HasExited) {
                // Le watchdog relance immédiatement après la fin du processus.
                restartNow = true;
                KillTree(c.Id);
            } else {
                // Otherwise the service was started elsewhere, so it is asked to stop via POST
                // /api/shutdown; once the port frees, the watchdog's polling spawns its own Node.
                // Any failure or timeout is ignored.
                try {
                    var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ReadPort() + "/api/shutdown");
                    req.Method = "POST";
                    req.ContentLength = 0;
                    req.Timeout = 3000;
                    req.GetResponse().Close();
                } catch { }
            }
            tray.ShowBalloonTip(3000, "ONLY STREAM", "Redémarrage du service…", ToolTipIcon.Info);
        }

        void ConfirmAndQuit() {
            var r = MessageBox.Show(
                "Fermer complètement ONLY STREAM ?\n\n"
                + "Vos animations et compteurs ne fonctionneront plus tant que le bridge est arrêté "
                + "(pendant un live, les cadeaux ne déclencheront plus aucune animation).\n\n"
                + "Pour le relancer plus tard : double-cliquez sur l'icône ONLY STREAM du Bureau.",
                "ONLY STREAM — Fermeture", MessageBoxButtons.YesNo,
                MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            // The dialog defaults to No, so pressing Enter does not stop the service.
            if (r == DialogResult.Yes) Quit();
        }

        void Quit() {
            // Set before killing so the watchdog, woken by the child's exit, returns instead of
            // respawning.
            quitting = true;
            Process c = child;
            if (c != null && !c.HasExited) {
                Log("Fermeture du bridge demandée depuis l'icône tray (arrêt complet).");
                KillTree(c.Id);
            }
            // Hidden and disposed before ExitThread so the icon does not linger in the
            // notification area after the process ends.
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }

        // Désinstallation complète : arrêt, retrait du démarrage auto,
        // suppression du raccourci Bureau, puis effacement du dossier du bridge.
        void Uninstall() {
            var r = MessageBox.Show(
                "DÉSINSTALLER complètement ONLY STREAM ?\n\n"
                + "• le service sera arrêté\n"
                + "• le démarrage automatique sera retiré\n"
                + "• TOUS les fichiers du bridge seront supprimés :\n  " + root + "\n\n"
                + "Cette action est définitive et irréversible.",
                "ONLY STREAM — Désinstallation complète", MessageBoxButtons.YesNo,
                MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;
            // Stops the watchdog from respawning Node while the uninstall runs.
            quitting = true;
            Log("DÉSINSTALLATION complète demandée depuis l'icône tray.");

            string uninstaller = Path.Combine(root, "scripts", "uninstall.ps1");
            if (File.Exists(uninstaller)) {
                // scripts\uninstall.ps1 : suppression complète, lancée en administrateur.
                try {
                    // Passes the current user's profile path explicitly, because the elevated
                    // process may run under another account with a different profile.
                    string args = "-NoProfile -ExecutionPolicy Bypass -File \"" + uninstaller + "\" -Target \"" + root + "\" -Silent -RealProfile \"" + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\"";
                    // Verb "runas" needs UseShellExecute, and it triggers the elevation prompt;
                    // refusing it makes Process.Start throw.
                    Process.Start(new ProcessStartInfo("powershell.exe", args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
                } catch { quitting = false; return; }
                tray.Visible = false; tray.Dispose(); ExitThread();
                return;
            }

            // Fallback : ancien bridge sans uninstall.ps1 -> suppression simple.
            try { RunHidden("schtasks.exe", "/delete /tn \"OnlyStream Bridge\" /f"); } catch { }
            Process c = child;
            if (c != null && !c.HasExited) KillTree(c.Id);
            // Both shortcut names are tried; each failure is ignored so the rest of the cleanup
            // still runs.
            foreach (string lnk in new[] { "ONLY STREAM.lnk", "OnlyStream.lnk" }) {
                try {
                    string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), lnk);
                    if (File.Exists(p)) File.Delete(p);
                } catch { }
            }
            try {
                // The batch file lives in the temp folder, not under root, so it survives the
                // directory it deletes and can then remove itself via %~f0.
                string cmd = Path.Combine(Path.GetTempPath(), "onlystream-uninstall.bat");
                // The 3 s timeout gives this launcher time to exit and release its files under
                // root before rmdir runs.
                File.WriteAllText(cmd, "@echo off\r\ntimeout /t 3 /nobreak >nul\r\nrmdir /s /q \"" + root + "\"\r\ndel \"%~f0\"\r\n");
                // The working directory is the temp folder so cmd does not hold root open as its
                // current directory.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"\"" + cmd + "\"\"") {
                    CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath()
                });
            } catch { }
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }

        // "C:\onlystream\" -> "C:\onlystream" (pour pouvoir l'utiliser dans une commande)
        static string TrimTrailingSeparator(string p) {
            if (string.IsNullOrEmpty(p)) return p;
            // Example: "C:\onlystream\" becomes "C:\onlystream"; "C:\" trims to "C:", which the
            // check below rejects, so "C:\" is returned unchanged.
            string t = p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Garde "C:\" tel quel si c'est la racine du disque.
            if (t.Length < 3 || t.EndsWith(":")) return p;
            return t;
        }

        static void RunHidden(string file, string args) {
            // Waits at most 8 s; if the command is still running the method returns anyway.
            var p = Process.Start(new ProcessStartInfo(file, args) { CreateNoWindow = true, UseShellExecute = false });
            if (p != null) p.WaitForExit(8000);
        }

        // Démarrage auto robuste : tâche planifiée ONLOGON, avec relance auto en cas de
        // crash (RestartCount) et sans limite de durée d'exécution. Créée au premier
        // lancement du launcher.
        void EnsureAutostart() {
            try {
                // Only creates the task when schtasks cannot find it, so later launches skip the
                // PowerShell run.
                if (TaskExists()) return;
                string exe = Application.ExecutablePath;
                // Exe and root go inside single-quoted PowerShell strings, so PsQuote doubles any
                // apostrophe; RestartCount 999 with a 1 minute interval and a zero
                // ExecutionTimeLimit keep the task from being stopped or left dead.
                string script =
                    "$ErrorActionPreference='Stop'\r\n" +
                    "$a=New-ScheduledTaskAction -Execute '" + PsQuote(exe) + "' -WorkingDirectory '" + PsQuote(root) + "'\r\n" +
                    "$t=New-ScheduledTaskTrigger -AtLogOn -User $env:USERNAME\r\n" +
                    "$s=New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable -ExecutionTimeLimit ([TimeSpan]::Zero) -RestartCount 999 -RestartInterval (New-TimeSpan -Minutes 1)\r\n" +
                    "Register-ScheduledTask -TaskName 'OnlyStream Bridge' -Action $a -Trigger $t -Settings $s -Force | Out-Null\r\n";
                string ps = Path.Combine(Path.GetTempPath(), "onlystream-autostart.ps1");
                // Written as UTF-8 without a byte order mark; the script is run from the temp
                // folder and left there.
                File.WriteAllText(ps, script, new UTF8Encoding(false));
                var p = Process.Start(new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps + "\"") { CreateNoWindow = true, UseShellExecute = false });
                if (p != null) p.WaitForExit(20000);
                Log("Démarrage automatique installé (tâche planifiée créée au premier lancement).");
            } catch (Exception ex) {
                Log("Installation du démarrage auto impossible : " + ex.Message);
            }
        }

        static bool TaskExists() {
            try {
                var psi = new ProcessStartInfo("schtasks.exe", "/query /tn \"OnlyStream Bridge\"");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                var p = Process.Start(psi); p.OutputDataReceived += (s, x) => { }; p.ErrorDataReceived += (s, x) => { };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                p.WaitForExit(5000);
                // If the 5 s wait ran out, ExitCode throws because the process has not exited, and
                // the catch reports the task as missing.
                return p.ExitCode == 0;
            } catch { return false; }
        }

        /// <summary>
        /// Example: C:\O'Brien becomes C:\O''Brien, which a PowerShell single-quoted string reads
        /// back as the original; null becomes an empty string.
        /// </summary>
        static string PsQuote(string s) { return (s ?? "").Replace("'", "''"); }

        static void KillTree(int pid) {
            // /T also ends processes started by Node, /F forces it; the wait is capped at 5 s and
            // every error is swallowed.
            try { Process.Start(new ProcessStartInfo("taskkill", "/PID " + pid + " /T /F") { CreateNoWindow = true, UseShellExecute = false }).WaitForExit(5000); }
            catch { }
        }

        bool ReadAdminMenu() {
            try {
                string path = Path.Combine(root, "data", "launcher.json");
                // A regex on the raw text rather than a JSON parse: only a literal "adminMenu":
                // true enables the admin menu; a missing file, read error or any other value gives
                // the client menu.
                if (File.Exists(path)) return Regex.IsMatch(File.ReadAllText(path), "\"adminMenu\"\\s*:\\s*true");
            } catch { }
            return false; // bridge offert : générique, pas de menu admin
        }

        // Fenêtre de confirmation avec champ mot de passe masqué. Retourne le mot de
        // passe saisi, ou null si l'utilisateur annule.
        static string PromptPassword(string label, string title) {
            var form = new Form();
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false; form.MaximizeBox = false; form.ShowInTaskbar = false;
            form.ClientSize = new Size(460, 250);
            // TopMost because the dialog has no owner window and is opened from the tray, where it
            // could otherwise appear behind other windows.
            form.TopMost = true;

            var lbl = new Label();
            lbl.Text = label;
            lbl.SetBounds(16, 16, 428, 140);

            var txt = new TextBox();
            txt.UseSystemPasswordChar = true;
            txt.SetBounds(16, 164, 428, 26);

            var ok = new Button();
            ok.Text = "Valider";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(272, 206, 82, 30);

            var cancel = new Button();
            cancel.Text = "Annuler";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(362, 206, 82, 30);

            form.Controls.Add(lbl);
            form.Controls.Add(txt);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            // Enter triggers Valider and Escape triggers Annuler, each closing the dialog with
            // that button's DialogResult.
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            DialogResult result = form.ShowDialog();
            // Text is read before Dispose; an OK with an empty field returns "" rather than null,
            // so only cancelling or closing counts as no answer.
            string value = txt.Text;
            form.Dispose();
            return result == DialogResult.OK ? value : null;
        }

        // Vérifie le mot de passe de l'espace animations auprès du bridge local
        // (POST /api/client-gate). Affiche un message explicite en cas d'échec.
        bool RequireClientPassword(string promptMsg) {
            string pwd = PromptPassword(promptMsg, "ONLY STREAM — Confirmation");
            if (pwd == null) return false;
            // Example: the password a"b gives {"password":"a\"b"}.
            string json = "{\"password\":" + JsonString(pwd) + "}";
            try {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ReadPort() + "/api/client-gate");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 5000;
                byte[] body = Encoding.UTF8.GetBytes(json);
                req.ContentLength = body.Length;
                // Body is UTF-8 with an explicit ContentLength; request and response each have 5 s
                // to complete.
                using (Stream st = req.GetRequestStream()) st.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    // Only 200 counts as success; any other non-error status returns false without
                    // a message.
                    return resp.StatusCode == HttpStatusCode.OK;
                }
            } catch (WebException we) {
                // HttpWebRequest throws WebException for 4xx and 5xx statuses with the response
                // attached; a refused connection or timeout carries no response, which maps to
                // code 0 below.
                var errResp = we.Response as HttpWebResponse;
                int code = errResp != null ? (int)errResp.StatusCode : 0;
                // The error response holds its pooled connection until it is closed.
                if (errResp != null) errResp.Close();
                string msg;
                if (code == 401) msg = "Mot de passe incorrect.";
                else if (code == 400) msg = "Aucun mot de passe n'est défini pour cet espace sur ce poste.\nContactez le support Nordvale.";
                else if (code == 429) msg = "Trop de tentatives. Réessayez dans quelques minutes.";
                else if (code != 0) msg = "Vérification impossible (code " + code + ").";
                else msg = "Service ONLY STREAM injoignable. Patientez quelques secondes puis réessayez.";
                // 401 and 400 are user-side problems and get a warning icon; everything else,
                // including an unreachable service, gets an error icon.
                MessageBox.Show(msg, "ONLY STREAM", MessageBoxButtons.OK, (code == 401 || code == 400) ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
                return false;
            } catch (Exception) {
                MessageBox.Show("Service ONLY STREAM injoignable. Patientez quelques secondes puis réessayez.", "ONLY STREAM", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        string ReadAdminUser() {
            try {
                string path = Path.Combine(root, "config", "config.json");
                if (File.Exists(path)) {
                    // Takes the first "adminUser" string value and stops at its first double
                    // quote; a missing file, empty value or read error falls back to "admin".
                    Match m = Regex.Match(File.ReadAllText(path), "\"adminUser\"\\s*:\\s*\"([^\"]*)\"");
                    if (m.Success && m.Groups[1].Value.Length > 0) return m.Groups[1].Value;
                }
            } catch { }
            return "admin";
        }

        // Chaîne JSON correctement échappée (caractères de contrôle en \uXXXX).
        static string JsonString(string s) {
            var sb = new StringBuilder("\"");
            // Only quote, backslash and characters below 0x20 are escaped; everything else,
            // including non-ASCII, is copied as is and left to the UTF-8 encoding of the request
            // body.
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append("\"");
            return sb.ToString();
        }

        int ReadPort() {
            try {
                string path = Path.Combine(root, "config", "config.json");
                if (File.Exists(path)) {
                    // Matches the first "port" key followed by digits anywhere in the file. The
                    // file is read on every call, so an edited port is picked up without
                    // restarting the launcher.
                    Match m = Regex.Match(File.ReadAllText(path), "\"port\"\\s*:\\s*(\\d+)");
                    // A digit string too large for an int makes int.Parse throw, which the catch
                    // turns into the 8123 default.
                    if (m.Success) return int.Parse(m.Groups[1].Value);
                }
            } catch { }
            return 8123;
        }

        bool PortInUse() {
            try {
                using (var c = new TcpClient()) {
                    var ar = c.BeginConnect("127.0.0.1", ReadPort(), null, null);
                    // Treated as "not in use" if no connection completes within 500 ms; a refused
                    // connection makes EndConnect throw and also gives false.
                    if (!ar.AsyncWaitHandle.WaitOne(500)) return false;
                    c.EndConnect(ar);
                    return true;
                }
            } catch { return false; }
        }

        void SleepInterruptible(int ms) {
            // Sleeps in 100 ms steps so a quit or restart request is noticed within about 100 ms;
            // 5000 gives 50 steps, and values below 100 do not sleep at all.
            for (int i = 0; i < ms / 100; i++) {
                if (quitting || restartNow) break;
                Thread.Sleep(100);
            }
            // Cleared on every return, so a restart request only shortens the one pause it
            // interrupted.
            restartNow = false;
        }

        void Log(string msg) {
            try {
                string dir = Path.Combine(root, "data", "logs");
                Directory.CreateDirectory(dir);
                // Uses local time. Each write opens, appends and closes the file, and logging
                // errors are swallowed so they never stop the caller. The tray and the watchdog
                // both log, so writes take turns: two at once would make one fail and lose its line.
                string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [launcher] {1}\r\n", DateTime.Now, msg);
                lock (logLock) File.AppendAllText(Path.Combine(dir, "watchdog.log"), line, Encoding.UTF8);
            } catch { }
        }

        // Icône vectorielle : disque violet + triangle de lecture (pas de fichier image).
        static Icon MakeIcon() {
            // 32x32 bitmap drawn at runtime: a purple disc inset by 1 pixel, with a white play
            // triangle whose tip sits at the right edge of the middle row.
            var bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var brush = new SolidBrush(Color.FromArgb(124, 58, 237)))
                    g.FillEllipse(brush, 1, 1, 30, 30);
                g.FillPolygon(Brushes.White, new[] { new Point(12, 9), new Point(24, 16), new Point(12, 23) });
            }
            return Icon.FromHandle(bmp.GetHicon());
        }
    }
}
