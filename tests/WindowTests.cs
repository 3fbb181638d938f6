/*
 * Tests the agent window and command-line modes through the Agent harness. Agent.Reset takes the
 * config and pairing JSON, or none, before a new Agent is built. The tests then read named
 * controls, the log and files saved under Agent.Dir. Some tests open a second Agent after the
 * first is disposed, to show that a setting survives a restart.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CockpitSync.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// This pairing has no isRevoked flag, and the timer test shows that it counts as active.
        /// </summary>
        const string Paired = "{\"agentToken\":\"tok-123\",\"storeName\":\"Tasca do Zé\"}";
        /// <summary>
        /// The config gives no SQL port, but the labels show 1433, so a default port is filled in.
        /// The server label keeps only host and port.
        /// </summary>
        const string Config = "{\"serverUrl\":\"http://127.0.0.1:9\",\"storeId\":12,\"sqlServer\":\"pos-host\",\"sqlDatabase\":\"zsrest\",\"sqlUser\":\"leitor\",\"sqlPassword\":\"s3cret\"}";

        [Fact]
        public void VersionPrintsAndExits()
        {
            Assert.Equal("2.6.0", Agent.RunProgram("--version"));
        }

        [Fact]
        public void WindowShowsConfigAndState()
        {
            Agent.Reset(Config, Paired);
            using (Agent a = new Agent())
            {
                Assert.Equal("Loja #12 · Tasca do Zé", a.Get<Label>("lblHeaderStoreVal").Text);
                Assert.Equal("127.0.0.1:9", a.Get<Label>("lblSum1Val").Text);
                Assert.Equal("pos-host:1433 / zsrest", a.Get<Label>("lblSum2Val").Text);
                Assert.Equal("● ONLINE · ATIVO", a.Get<Label>("lblGlobalStatus").Text);
                Assert.False(a.Get<Panel>("pnlOnboarding").Visible);
                Assert.Contains("iniciado", a.Log);
                // The log is also written to a file in the logs folder, and the first file there
                // is read.
                Assert.Contains("iniciado", File.ReadAllText(Directory.GetFiles(Path.Combine(Agent.Dir, "logs"))[0]));
            }
        }

        [Fact]
        public void PairedStartsTimerRevokedDoesNot()
        {
            Agent.Reset(Config, Paired);
            // A paired agent starts the sync timer. With isRevoked true the timer stays off, and
            // the status reads REVOGADA after the tab switch is pumped.
            using (Agent a = new Agent()) Assert.True(a.Get<Timer>("syncTimer").Enabled);
            Agent.Reset(Config, "{\"agentToken\":\"tok-123\",\"isRevoked\":true}");
            using (Agent a = new Agent())
            {
                Assert.False(a.Get<Timer>("syncTimer").Enabled);
                a.Get<TabControl>("tabControl").SelectedIndex = 1;
                Agent.Pump(100);
                Assert.Contains("REVOGADA", a.Get<Label>("lblGlobalStatus").Text);
            }
        }

        [Fact]
        public void PreviewWritesPngInChosenTheme()
        {
            Agent.Reset();
            string png = Path.Combine(Agent.Dir, "preview.png");
            File.Delete(png);
            // The arguments are a theme, a number and an output path. In the light theme the pixel
            // near the bottom-right corner must be pure white.
            Agent.RunProgram("--preview light 1 \"" + png + "\"");
            using (Bitmap bmp = new Bitmap(png))
            {
                Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), bmp.GetPixel(bmp.Width - 4, bmp.Height - 4).ToArgb());
            }
        }

        [Fact]
        public void ThemeButtonSwitchesPaletteAndIsKept()
        {
            Agent.Reset(Config);
            using (Agent a = new Agent())
            {
                // The default palette is dark. The button names the current theme. Clicking it
                // switches to light and writes uiTheme to config.json, and the next Agent reads
                // that back.
                Assert.Equal(Color.FromArgb(15, 23, 42), a.Form.BackColor);
                a.Click("Tema: Escuro");
                Assert.Equal("Tema: Claro", a.Get<Button>("btnThemeToggle").Text);
                Assert.Equal(Color.FromArgb(248, 250, 252), a.Form.BackColor);
                Assert.Contains("\"uiTheme\":\"light\"", Agent.ReadFile("config.json"));
            }
            using (Agent a = new Agent()) Assert.Equal(Color.FromArgb(248, 250, 252), a.Form.BackColor);
        }

        [Fact]
        public void SecretsAreEncryptedOnDiskAndReadBack()
        {
            Agent.Reset(Config);
            // Switching the theme saves the config. The password is then stored with an ENC:
            // prefix and no plain text, yet the reloaded config gives back the decrypted value.
            using (Agent a = new Agent()) a.Click("Tema: Escuro");
            string saved = Agent.ReadFile("config.json");
            Assert.DoesNotContain("s3cret", saved);
            Assert.Contains("\"sqlPassword\":\"ENC:", saved);
            using (Agent a = new Agent()) Assert.Equal("s3cret", a.Get<CalnoMex.Edge.Agent.ConfigData>("config").sqlPassword);
        }

        [Fact]
        public void MinimizeHidesToTrayAndTrayMenuRestores()
        {
            Agent.Reset(Config);
            using (Agent a = new Agent())
            {
                // The first tray menu item restores the hidden form. Pumping lets the restore
                // finish, so the window shows again in the Normal state.
                a.Click("Minimizar para Tray");
                Assert.False(a.Form.Visible);
                a.Get<ContextMenuStrip>("trayMenu").Items[0].PerformClick();
                Agent.Pump(100);
                Assert.True(a.Form.Visible);
                Assert.Equal(FormWindowState.Normal, a.Form.WindowState);
            }
        }

        [Fact]
        public void DiagnosticsReportGoesToClipboardAndClearEmptiesLog()
        {
            Agent.Reset(Config, Paired);
            using (Agent a = new Agent())
            {
                // The clipboard report holds the version, the store, the SQL host and user, the
                // watermark names and the log, but not the password. Limpar empties the log to an
                // empty string.
                a.Click("Copiar Diagnóstico");
                string report = Clipboard.GetText();
                Assert.Contains("v2.6.0", report);
                Assert.Contains("Loja: #12 Tasca do Zé", report);
                Assert.Contains("SQL: pos-host:1433 / zsrest (utilizador leitor)", report);
                Assert.Contains("documentos_ts", report);
                Assert.Contains("iniciado", report);
                Assert.DoesNotContain("s3cret", report);
                Assert.Contains("copiado", a.Log);
                a.Click("Limpar");
                Assert.Equal("", a.Log);
            }
        }
    }
}
