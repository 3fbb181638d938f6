/*
 * Runs the agent end to end against the Servers fixture. Pairing starts a first sync. The tests
 * then check which row ids each stream ingested, what the info tab shows and what state.json
 * holds. Watermarks saved after each sync make later syncs send only newer rows. The using blocks
 * dispose both fixtures even when an assertion fails.
 */
using System;
using System.Windows.Forms;
using CalnoMex.Edge.Agent;
using Xunit;

namespace CockpitSync.Tests
{
    public class SyncTests
    {
        [Fact]
        public void SyncSendsNewRowsOnceAndMovesWatermarks()
        {
            using (Servers servers = new Servers())
            using (Agent a = new Agent())
            {
                // Pairing runs the first sync. For the documentos stream, only ids 2, 3 and 5 are
                // expected. The caixa stream is matched on its idcx column, not on id.
                servers.Pair(a);
                Assert.Equal(new long[] { 2, 3, 5 }, servers.Ingested("documentos"));
                Assert.Equal(new long[] { 1, 2, 3 }, servers.Ingested("pedidos"));
                Assert.Equal(new long[] { 1, 2 }, servers.Ingested("caixa", "idcx"));
                Assert.Equal(new long[] { 1, 2 }, servers.Ingested("gaveta"));
                Assert.Equal(new long[] { 1, 2 }, servers.Ingested("marcacoes"));
                Assert.Contains("[OK] Stream pedidos: 3 registo(s) enviados.", a.Log);

                // The info labels refresh only after tab 1 is selected and messages are pumped.
                // The expected texts are built from the same watermark values held in state.
                a.Get<TabControl>("tabControl").SelectedIndex = 1;
                Agent.Pump(100);
                WatermarksData wm = a.Get<StateData>("state").watermarks;
                // The historical cutoff is three days before today.
                Assert.Equal("Hoje: " + wm.today_doc_ts + " · Hist: " + DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd"), a.Get<Label>("lblInfoDocsVal").Text);
                Assert.Equal("ID #3 (" + wm.pedidos_ts + ")", a.Get<Label>("lblInfoPedidosVal").Text);
                Assert.Equal("ID #2 · Gaveta: " + wm.gaveta_ts, a.Get<Label>("lblInfoCaixaVal").Text);
                Assert.Equal(wm.ponto_ts, a.Get<Label>("lblInfoPontoVal").Text);
                Assert.Contains("\"pedidos_id\":3", Agent.ReadFile("state.json"));

                // After one new pedidos row (id 4) is inserted, a sync should send only that row.
                // The other streams' lists stay the same, which shows that nothing is sent twice.
                servers.Execute("INSERT INTO pedidos (id, mesa, produto, qtd, ts) VALUES (@p0, @p1, @p2, @p3, @p4)", 4, 2, "Café", 1, DateTime.Now);
                a.Get<TabControl>("tabControl").SelectedIndex = 0;
                a.SyncNow();
                Assert.Equal(new long[] { 1, 2, 3, 4 }, servers.Ingested("pedidos"));
                Assert.Equal(new long[] { 2, 3, 5 }, servers.Ingested("documentos"));
                Assert.Equal(new long[] { 1, 2 }, servers.Ingested("caixa", "idcx"));
            }
        }

        [Fact]
        public void GatewayDownLogsErrorAndKeepsWatermarks()
        {
            using (Servers servers = new Servers())
            using (Agent a = new Agent())
            {
                servers.Pair(a);
                servers.Execute("INSERT INTO pedidos (id, ts) VALUES (@p0, @p1)", 4, DateTime.Now);
                // With the gateway disposed, the sync fails and is logged. pedidos_id stays 3,
                // both in memory and in state.json, so row 4 is still pending.
                servers.Gateway.Dispose();
                a.SyncNow();
                Assert.Contains("[ERROR] Erro na sincronização", a.Log);
                Assert.Equal(3, a.Get<StateData>("state").watermarks.pedidos_id);
                Assert.Contains("\"pedidos_id\":3", Agent.ReadFile("state.json"));
            }
        }

        [Fact]
        public void ResyncAsksPinThenSendsEverythingAgain()
        {
            using (Servers servers = new Servers())
            using (Agent a = new Agent())
            {
                servers.Pair(a);
                a.Get<TabControl>("tabControl").SelectedIndex = 1;
                // The PIN 5928 leaves the watermarks where they were.
                a.Pin = "5928";
                a.Click("Repor Marcas de Água");
                Assert.Equal(3, a.Get<StateData>("state").watermarks.pedidos_id);
                // The PIN 1357 lets the reset through and starts a sync. Every earlier row is then
                // ingested a second time, which is why each list repeats.
                a.Pin = "1357";
                a.Click("Repor Marcas de Água");
                a.WaitForSync();
                Assert.Equal(new long[] { 2, 3, 5, 2, 3, 5 }, servers.Ingested("documentos"));
                Assert.Equal(new long[] { 1, 2, 1, 2 }, servers.Ingested("caixa", "idcx"));
            }
        }
    }
}
