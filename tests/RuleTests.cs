/*
 * Checks, one rule at a time, the behaviour the jobs rely on, using the same Bridge and Tray
 * helpers. The rules cover where the root folder is taken from and which port the launcher falls
 * back to. They also cover when the admin menu appears, which message each answer of the password
 * check gives, and what the watchdog does with a Node that cannot start. Refusal drives the
 * end-user uninstall through its password prompt and returns the text of the message box that
 * follows.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace OnlyStream.Tests {
    // Les règles dont dépendent les jobs : racine, port, mode admin, réponses du mot de passe, watchdog.
    public class RuleTests {
        [Fact]
        public void Root_StaysTheExeFolderWhenNeitherFolderHoldsBootstrap() {
            using (var b = new Bridge()) {
                // Without src/bootstrap.js under Root, the launcher keeps tools as its root. The
                // log then appears under tools/data/logs, and Log() gives an empty string for
                // Root.
                File.Delete(Path.Combine(b.Root, "src", "bootstrap.js"));
                b.Start();
                Assert.True(Tray.Wait(() => b.Log("tools").Contains("Service démarré")));
                Assert.Equal("", b.Log());
            }
        }

        [Fact]
        public void Port_Is8123WhenTheConfigIsMissingOrItsNumberTooLarge() {
            // Holding 8123 on loopback makes the fallback visible: the launcher must log that port
            // as taken, exactly once.
            var taken = new TcpListener(IPAddress.Loopback, 8123);
            taken.Start();
            try {
                using (var b = new Bridge()) {
                    File.Delete(Path.Combine(b.Root, "config", "config.json"));
                    b.Start();
                    Assert.True(Tray.Wait(() => b.Count("Port 8123 déjà occupé") == 1), b.Log());
                }
                using (var b = new Bridge()) {
                    // A number beyond the int range must fall back to 8123, just like a missing
                    // config.
                    b.Write("config/config.json", "{ \"port\": 99999999999 }");
                    b.Start();
                    Assert.True(Tray.Wait(() => b.Count("Port 8123 déjà occupé") == 1), b.Log());
                }
            } finally {
                // Releases 8123 even when an assertion failed, so later tests can bind it.
                taken.Stop();
            }
        }

        [Fact]
        public void AdminMenu_OnlyForALiteralTrue() {
            using (var b = new Bridge(admin: true)) {
                Tray t = b.Start();
                Assert.Equal("ONLY STREAM Bridge (admin)", t.Text);
                Assert.Equal("Service en démarrage. Double-clic : dashboard admin.", b.Balloon);
                Assert.Equal(new[] { "Ouvrir mon espace animations", "", "Dashboard administrateur (Nordvale)", "Ouvrir l'overlay (source OBS)", "",
                    "Redémarrer le service", "Fermer le bridge (arrêt complet)", "", "Désinstaller complètement…" }, t.Menu());
            }
            using (var b = new Bridge()) {
                // The string "true" is not the boolean true, so the end-user title must show.
                b.Write("data/launcher.json", "{ \"adminMenu\": \"true\" }");
                Assert.Equal("ONLY STREAM — Mes animations", b.Start().Text);
            }
        }

        [Fact]
        public void Gate_EachRefusalOfTheServiceShowsItsMessage() {
            using (var b = new Bridge()) {
                Tray t = b.Start();
                Assert.True(Tray.Wait(() => b.Status("GET", "/client/") == 200));
                // Five wrong passwords each give the plain refusal. The sixth try is refused for
                // too many attempts, even with the right password.
                for (int i = 0; i < 5; i++) Assert.Equal("Mot de passe incorrect.", Refusal(t, "faux"));
                Assert.StartsWith("Trop de tentatives.", Refusal(t, "secret"));
            }
            // A null password leaves clientPassword out of config.json altogether.
            using (var b = new Bridge(password: null)) {
                Tray t = b.Start();
                Assert.True(Tray.Wait(() => b.Status("GET", "/client/") == 200));
                Assert.StartsWith("Aucun mot de passe n'est défini pour cet espace", Refusal(t, "secret"));
            }
        }

        [Fact]
        public void Gate_AnotherCodeOrNoServiceIsReportedAsSuch() {
            using (var b = new Bridge())
            using (var other = new HttpListener()) {
                // A listener bound to the bridge port answers the password check in place of the
                // service, so the test chooses the status code.
                other.Prefixes.Add("http://127.0.0.1:" + b.Port + "/");
                other.Start();
                Tray t = b.Start();
                t.Click("Désinstaller complètement…");
                t.Answer("Valider", "secret");
                IAsyncResult call = other.BeginGetContext(null, null);
                // The launcher's request is awaited for up to 10 s, then answered with 503 and
                // closed. The message shown must name that code.
                Assert.True(call.AsyncWaitHandle.WaitOne(10000));
                HttpListenerResponse answer = other.EndGetContext(call).Response;
                answer.StatusCode = 503;
                answer.Close();
                Assert.Equal("Vérification impossible (code 503).", t.Answer("OK"));
            }
            using (var b = new Bridge()) {
                // Un node.exe portable qui ne se lance pas : le watchdog ne démarre rien.
                b.Write("runtime/node/node.exe", "");
                Tray t = b.Start();
                // The failed launch is logged once, and a balloon reports Node missing. With
                // nothing listening, the check reports the service as unreachable.
                Assert.True(Tray.Wait(() => b.Count("Échec de lancement de Node") == 1), b.Log());
                Assert.True(Tray.Wait(() => t.Balloons().Contains("ONLY STREAM — Node.js introuvable")));
                Assert.StartsWith("Service ONLY STREAM injoignable.", Refusal(t, "secret"));
            }
        }

        // Désinstallation de l'utilisateur final avec ce mot de passe : rend le refus affiché.
        static string Refusal(Tray t, string password) {
            // Each call opens the end-user uninstall, submits the password and returns the message
            // that answers it.
            t.Click("Désinstaller complètement…");
            t.Answer("Valider", password);
            return t.Answer("OK");
        }
    }
}
