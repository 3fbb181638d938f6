/*
 * Tests of the PIN-guarded settings tab. A wrong PIN, or an empty configured PIN, keeps the tab
 * hidden. Saving and locking write the fields and apply them. Once the store holds a token, the
 * SQL fields unlock only after a correct PIN on "Editar SQL".
 */
using System.Windows.Forms;
using Xunit;

namespace CockpitSync.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The 7200 s interval is larger than the interval control shows.
        /// </summary>
        const string Config = "{\"serverUrl\":\"http://127.0.0.1:9\",\"sqlServer\":\"pos-host\",\"sqlDatabase\":\"zsrest\",\"securityPin\":\"4321\",\"pollIntervalSeconds\":7200}";

        [Fact]
        public void PinGuardsTheSettingsTab()
        {
            Agent.Reset(Config);
            using (Agent a = new Agent())
            {
                TabControl tabs = a.Get<TabControl>("tabControl");
                a.Pin = "5928";
                a.Click("Configurações");
                Assert.Contains("Segurança CalnoMex", a.Dialogs);
                // A wrong PIN leaves the tab control with only its two tabs.
                Assert.Equal(2, tabs.TabPages.Count);
                a.Pin = "4321";
                a.Click("Configurações");
                Assert.Same(a.Get<TabPage>("tabConfig"), tabs.SelectedTab);
                Assert.Equal("Trancar Config.", a.Get<Button>("btnConfigLock").Text);
            }
            // Both config and state carry an empty PIN, and a typed PIN still does not open the
            // settings.
            Agent.Reset("{\"serverUrl\":\"http://127.0.0.1:9\",\"securityPin\":\"\"}", "{\"securityPin\":\"\"}");
            using (Agent a = new Agent())
            {
                a.Pin = "5928";
                a.Click("Configurações");
                Assert.Equal(2, a.Get<TabControl>("tabControl").TabPages.Count);
            }
        }

        [Fact]
        public void LockingSavesTheFieldsAndAppliesThem()
        {
            Agent.Reset(Config);
            using (Agent a = new Agent())
            {
                a.Pin = "4321";
                a.Click("Configurações");
                // The configured 7200 s appears as 3600 in the control.
                Assert.Equal(3600, a.Get<NumericUpDown>("numInterval").Value);
                a.Get<TextBox>("txtSqlServer").Text = "pos-server";
                a.Get<TextBox>("txtSqlPassword").Text = "pw-9";
                a.Get<NumericUpDown>("numInterval").Value = 45;
                a.Click("Guardar Tudo");
                // 45 seconds become a 45000 ms timer interval as soon as they are saved.
                Assert.Equal(45000, a.Get<Timer>("syncTimer").Interval);
                a.Get<TextBox>("txtSqlDatabase").Text = "zsrest2";
                // Locking also saves the database name that was edited after the last save.
                a.Click("Trancar Config.");
                Assert.Equal(2, a.Get<TabControl>("tabControl").TabPages.Count);
                // The summary shows the default port 1433, since none was configured.
                Assert.Equal("pos-server:1433 / zsrest2", a.Get<Label>("lblSum2Val").Text);
                string saved = Agent.ReadFile("config.json");
                Assert.Contains("\"sqlDatabase\":\"zsrest2\"", saved);
                Assert.Contains("\"pollIntervalSeconds\":45", saved);
                // The typed SQL password is not written to config.json as plain text.
                Assert.DoesNotContain("pw-9", saved);
            }
        }

        [Fact]
        public void EditSqlUnlocksFieldsOnlyAfterPin()
        {
            // An agent token in the state makes the store count as paired, and the SQL fields
            // start locked.
            Agent.Reset(Config, "{\"agentToken\":\"tok-1\"}");
            using (Agent a = new Agent())
            {
                a.Pin = "4321";
                a.Click("Configurações");
                TextBox server = a.Get<TextBox>("txtSqlServer");
                Assert.False(server.Enabled);
                // A wrong PIN on "Editar SQL" keeps the fields locked.
                a.Pin = "0000";
                a.Click("Editar SQL");
                Assert.False(server.Enabled);
                a.Pin = "4321";
                a.Click("Editar SQL");
                Assert.True(server.Enabled);
                // Once the fields are unlocked, the unlock button is hidden.
                Assert.False(a.Get<Button>("btnUnlockSql").Visible);
            }
        }
    }
}
