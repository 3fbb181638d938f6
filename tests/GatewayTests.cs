/*
 * End-to-end tests of pairing with the gateway script. They cover a valid code, an empty or
 * unknown code, a revocation that lasts across restarts, and errors and logs sent to the gateway.
 * Each test starts fresh scripts through Servers, which also resets the agent's files.
 */
using System.IO;
using System.Windows.Forms;
using CalnoMex.Edge.Agent;
using Xunit;

namespace CockpitSync.Tests
{
    public class GatewayTests
    {
        [Fact]
        public void PairingStoresTokenEncryptedAndHidesOnboarding()
        {
            using (Servers servers = new Servers())
            {
                using (Agent a = new Agent())
                {
                    servers.Pair(a);
                    Assert.Equal("Loja #7 · Casa Teste", a.Get<Label>("lblHeaderStoreVal").Text);
                    Assert.Equal(Servers.Code, a.Get<TextBox>("txtActivationKey").Text);
                    // After pairing, the onboarding card is hidden, the sync timer runs and the
                    // SQL fields are locked.
                    Assert.False(a.Get<Panel>("pnlOnboarding").Visible);
                    Assert.True(a.Get<Timer>("syncTimer").Enabled);
                    Assert.False(a.Get<TextBox>("txtSqlServer").Enabled);
                }
                // This is the token the gateway issued, read from its tokens.json. It must not
                // appear in state.json as plain text, yet a restarted agent loads it back.
                string token = File.ReadAllText(Path.Combine(servers.Data, "tokens.json")).Substring(2, 32);
                Assert.DoesNotContain(token, Agent.ReadFile("state.json"));
                // The store's PIN from stores.json is copied into config.json on pairing.
                Assert.Contains("\"securityPin\":\"1357\"", Agent.ReadFile("config.json"));
                using (Agent a = new Agent()) Assert.Equal(token, a.Get<StateData>("state").agentToken);
            }
        }

        [Fact]
        public void EmptyOrUnknownCodeStoresNoToken()
        {
            using (Servers servers = new Servers())
            using (Agent a = new Agent())
            {
                // A click with the code box empty is refused, so the gateway records no
                // activation.
                a.Click("Ativar Loja & Siga");
                Assert.Contains("[WARN] Introduza o Código", a.Log);
                Assert.Empty(servers.Received("activate"));
                a.Get<TextBox>("txtOnboardKey").Text = "CMX-NADA";
                a.Click("Ativar Loja & Siga");
                Assert.Contains("[WARN] Código de Ativação desconhecido", a.Log);
                Assert.Contains("Ativação da Loja", a.Dialogs);
                Assert.Null(a.Get<StateData>("state").agentToken);
                Assert.True(a.Get<Panel>("pnlOnboarding").Visible);
            }
        }

        [Fact]
        public void RevocationBlocksTheAgentAcrossRestarts()
        {
            using (Servers servers = new Servers())
            {
                using (Agent a = new Agent())
                {
                    servers.Pair(a);
                    servers.SetRevoked(true);
                    // Inserted after revocation so that the next sync has a row to send.
                    servers.Execute("INSERT INTO caixa (idcx, operador) VALUES (@p0, @p1)", 9, "Zé");
                    a.SyncNow();
                    Agent.WaitFor(() => a.Dialogs.Contains("Licença Revogada"));
                    Assert.True(a.Get<StateData>("state").isRevoked);
                    Assert.False(a.Get<Timer>("syncTimer").Enabled);
                }
                // The revocation is kept in state.json, so it outlives the process.
                Assert.Contains("\"isRevoked\":true", Agent.ReadFile("state.json"));
                // Lifting the revocation on the gateway does not unblock the agent: the restarted
                // agent still refuses to sync.
                servers.SetRevoked(false);
                using (Agent a = new Agent())
                {
                    Assert.False(a.Get<Timer>("syncTimer").Enabled);
                    Assert.Contains("REVOGADA", a.Get<Label>("lblGlobalStatus").Text);
                    a.SyncNow();
                    Assert.Contains("[WARN] Sincronização bloqueada", a.Log);
                    // The row inserted after revocation never reached the gateway.
                    Assert.DoesNotContain(9L, servers.Ingested("caixa", "idcx"));
                }
            }
        }

        [Fact]
        public void LogsAndErrorsReachTheGateway()
        {
            using (Servers servers = new Servers())
            using (Agent a = new Agent())
            {
                servers.Pair(a);
                // With the SQL script stopped, the sync fails and its error log reaches the
                // agent-error endpoint.
                servers.Sql.Dispose();
                a.SyncNow();
                Agent.WaitFor(() => servers.Received("agent-error").Count > 0);
                Assert.Contains("Erro na sincronização", (string)servers.Received("agent-error")[0]["message"]);
                // Called through reflection so that buffered logs are posted now.
                a.Call("FlushCloudLogs");
                string logs = File.ReadAllText(Path.Combine(servers.Data, "agent-logs.jsonl"));
                Assert.Contains("Loja #7 (Casa Teste) ativada", logs);
            }
        }
    }
}
