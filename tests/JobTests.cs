/*
 * Drives the launcher end to end through Bridge and Tray. Each test builds a fresh bridge folder
 * and runs Program.Main in its own AppDomain. It then clicks tray entries and answers dialogs from
 * the test thread. It checks the watchdog log, the HTTP status of the service, and the files left
 * under Host and Desktop. Tests run one at a time because the assembly disables xUnit
 * parallelization and Bridge sets process-wide environment variables. Every scenario sits in a
 * using block, because disposing a Bridge closes a launcher still running and deletes its folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace OnlyStream.Tests {
    // Un test par job de ../shared/JOBS.md, à travers le launcher tel que Program.Main l'assemble.
    public class JobTests {
        /// <summary>
        /// The end-user and admin menus both end with this exact text, ellipsis included, so every
        /// uninstall test clicks it through this constant.
        /// </summary>
        const string Uninstall = "Désinstaller complètement…";

        [Fact]
        public void Start_ShowsOneTrayIconWithTheEndUserMenu() {
            using (var b = new Bridge()) {
                Tray t = b.Start();
                Assert.True(t.Visible);
                Assert.Equal("ONLY STREAM — Mes animations", t.Text);
                Assert.Equal("Vos animations tournent. Double-clic sur l'icône : votre espace.", b.Balloon);
                // Samples the icon bitmap at pixel (4, 16) and compares its ARGB value with the
                // colour 124, 58, 237.
                Assert.Equal(Color.FromArgb(124, 58, 237).ToArgb(), t.Argb(4, 16));
                Assert.Equal(new[] { "Ouvrir mon espace animations", "", "Fermer le bridge (arrêt complet)…", Uninstall }, t.Menu());
                // A second Program.Main in the same process must show a message and end, while the
                // first icon stays visible.
                Assert.StartsWith("ONLY STREAM est déjà lancé", t.StartAgain());
                Assert.True(t.Visible);
            }
        }

        [Fact]
        public void Supervise_StartsTheServiceAndStartsItAgainWhenItExits() {
            using (var b = new Bridge()) {
                b.Start();
                int pid = b.ServicePid();
                // The service answers /client/ only some time after its start is logged, so the
                // test polls for up to 15 s before killing it.
                Assert.True(Tray.Wait(() => b.Status("GET", "/client/") == 200));
                Process.GetProcessById(pid).Kill();
                // ServicePid(2) waits for a second start line in the log, and its PID must differ
                // from the killed one.
                Assert.NotEqual(pid, b.ServicePid(2));
                Assert.Contains("Processus arrêté (code ", b.Log());
                Assert.True(Tray.Wait(() => b.Status("GET", "/client/") == 200));
            }
        }

        [Fact]
        public void OpenPages_EachEntryAndTheDoubleClickTryTheBrowser() {
            using (var b = new Bridge(admin: true)) {
                Tray t = b.Start();
                // Three menu entries plus the double-click make the four openings counted in the
                // log below.
                t.Click("Ouvrir mon espace animations");
                t.Click("Dashboard administrateur (Nordvale)");
                t.Click("Ouvrir l'overlay (source OBS)");
                t.DoubleClick();
                // Mono 6.8 n'ouvre pas d'URL : chaque ouverture finit dans le journal.
                Assert.True(Tray.Wait(() => b.Count("Ouverture du navigateur impossible") == 4), b.Log());
            }
        }

        [Fact]
        public void Restart_KillsItsOwnServiceOrAsksAnotherOneToStop() {
            using (var b = new Bridge(admin: true)) {
                Tray t = b.Start();
                int pid = b.ServicePid();
                // The stopwatch bounds a restart of the launcher's own child: from the click to
                // the next logged start, under 4 s.
                var watch = Stopwatch.StartNew();
                t.Click("Redémarrer le service");
                Assert.NotEqual(pid, b.ServicePid(2));
                Assert.True(watch.ElapsedMilliseconds < 4000, "relancé après " + watch.ElapsedMilliseconds + " ms");
            }
            using (var b = new Bridge(admin: true)) {
                // Node is started from Root before the launcher runs, so the port is already held
                // by a process the launcher did not start.
                var other = Process.Start(new ProcessStartInfo("node", "src/bootstrap.js") { WorkingDirectory = b.Root, UseShellExecute = false });
                Assert.True(Tray.Wait(() => b.Status("GET", "/client/") == 200));
                Tray t = b.Start();
                // Plus d'un tour de veille de 5 s : le port occupé n'est journalisé qu'une fois.
                Thread.Sleep(6000);
                Assert.Equal(1, b.Count("déjà occupé"));
                t.Click("Redémarrer le service");
                // The restart entry must make that outside process exit within 5 s, after which
                // ServicePid waits for the launcher's own start.
                Assert.True(other.WaitForExit(5000));
                b.ServicePid();
            }
        }

        [Fact]
        public void Close_AfterConfirmationEndsTheLauncherAndItsService() {
            using (var b = new Bridge()) {
                Tray t = b.Start();
                Assert.True(Tray.Wait(() => b.Status("GET", "/client/") == 200));
                t.Click("Fermer le bridge (arrêt complet)…");
                // Answer returns the confirmation text, and No must leave the launcher running for
                // at least 500 ms.
                Assert.StartsWith("Fermer complètement ONLY STREAM ?", t.Answer("No"));
                Assert.False(t.Ended(500));
                // Bridge.Close clicks the entry again and answers Yes. The icon then hides, and
                // Status gives 0 because nothing answers on the port.
                Assert.True(b.Close());
                Assert.False(t.Visible);
                Assert.Equal(0, b.Status("GET", "/client/"));
            }
        }

        [Fact]
        public void Uninstall_WithoutScriptRemovesTaskShortcutsServiceAndFolder() {
            using (var b = new Bridge(admin: true)) {
                Tray t = b.Start();
                // Registering the autostart task shows up as this file under Host/tasks, so its
                // existence is what the test checks.
                string task = Path.Combine(b.Host, "tasks", "OnlyStream Bridge");
                Assert.True(Tray.Wait(() => File.Exists(task) && b.Status("GET", "/client/") == 200));
                // Two empty shortcut files on Desktop must both be gone after uninstall, leaving
                // the folder empty.
                File.WriteAllText(Path.Combine(b.Desktop, "ONLY STREAM.lnk"), "");
                File.WriteAllText(Path.Combine(b.Desktop, "OnlyStream.lnk"), "");
                t.Click(Uninstall);
                Assert.StartsWith("DÉSINSTALLER complètement ONLY STREAM ?", t.Answer("No"));
                Assert.False(t.Ended(500));
                t.Click(Uninstall);
                t.Answer("Yes");
                Assert.True(t.Ended(10000));
                Assert.False(File.Exists(task));
                Assert.Empty(Directory.GetFiles(b.Desktop));
                Assert.Equal(0, b.Status("GET", "/client/"));
                // Root is removed after the launcher has ended, so its absence is polled for up to
                // 10 s.
                Assert.True(Tray.Wait(() => !Directory.Exists(b.Root), 10000));
            }
        }

        [Fact]
        public void Uninstall_WithScriptRunsItWithRootAndProfile() {
            using (var b = new Bridge(admin: true)) {
                // An empty script file at this path is enough for the launcher to run it.
                b.Write("scripts/uninstall.ps1", "");
                // L'exe posé à la racine même, dont le dossier finit par un séparateur.
                File.Copy(Path.Combine(b.Root, "tools", "OnlyStreamBridgeLauncher.exe"), Path.Combine(b.Root, "OnlyStreamBridgeLauncher.exe"));
                // An empty exeDir sets the AppDomain base to Root itself, where the exe was just
                // copied.
                Tray t = b.Start("");
                t.Click(Uninstall);
                t.Answer("Yes");
                Assert.True(t.Ended(10000));
                // Calls to powershell are recorded in this file under Host. The test waits for the
                // file, then looks for the exact argument string ending in a newline.
                string calls = Path.Combine(b.Host, "powershell.log");
                Assert.True(Tray.Wait(() => File.Exists(calls)));
                Assert.Contains("-File " + Path.Combine(b.Root, "scripts", "uninstall.ps1") + " -Target " + b.Root + " -Silent -RealProfile "
                    + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\n", File.ReadAllText(calls));
                // Asks the service to shut down before Dispose deletes the folder. The returned
                // status is not checked.
                b.Status("POST", "/api/shutdown");
            }
        }

        [Fact]
        public void EndUserUninstall_GoesOnOnlyWithTheSpacePassword() {
            // Un guillemet, une barre oblique inverse et un saut de ligne passent l'échappement JSON.
            string password = "a\"b\\c\nd";
            // Bridge escapes the password into config.json, so the value the service holds must
            // equal this string exactly.
            using (var b = new Bridge(password: password)) {
                Tray t = b.Start();
                Assert.True(Tray.Wait(() => b.Status("GET", "/client/") == 200));
                t.Click(Uninstall);
                // Cancelling the password prompt returns the prompt's text. The next Answer
                // accepts any button and must find none within 1 s, showing that no other dialog
                // followed.
                Assert.StartsWith("Désinstaller complètement ONLY STREAM supprimera", t.Answer("Annuler"));
                Assert.Null(t.Answer(null, ms: 1000));
                t.Click(Uninstall);
                // The right password leads to the final confirmation, where No must keep the
                // launcher alive and Root on disk.
                t.Answer("Valider", password);
                Assert.StartsWith("DÉSINSTALLER complètement ONLY STREAM ?", t.Answer("No"));
                Assert.False(t.Ended(500));
                Assert.True(Directory.Exists(b.Root));
            }
        }

        [Fact]
        public void Autostart_RegistersTheTaskAtTheFirstLaunchOnly() {
            using (var b = new Bridge()) {
                b.Start();
                // The first launch must log the autostart install exactly once and leave the task
                // file under Host.
                Assert.True(Tray.Wait(() => b.Count("Démarrage automatique installé") == 1), b.Log());
                Assert.True(File.Exists(Path.Combine(b.Host, "tasks", "OnlyStream Bridge")));
                Assert.True(b.Close());
                b.Start();
                // La confirmation de fermeture ne vient qu'après le constructeur, donc après EnsureAutostart.
                Assert.True(b.Close());
                // This shorter text matches every autostart line. A count of one after two
                // launches means the second launch registered nothing.
                Assert.Equal(1, b.Count("Démarrage automatique"));
            }
        }
    }
}
