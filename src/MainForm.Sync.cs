/*
 * Reads new rows from the POS database and posts them to the gateway, one table after another.
 * ManualSync checks activation, revocation and a running sync, sets isSyncing and hands RunSync to
 * the thread pool. RunSync works out the oldest date to send, opens one SQL connection and calls
 * SyncStream for each table. SyncStream pages through a table in column order from a watermark in
 * state.watermarks. Each table's callback moves that watermark after a batch is posted and before
 * the state is saved. Time watermarks are stored as UTC text and turned back into local POS time
 * for queries.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CalnoMex.Edge.Agent
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Serves both as the TOP limit of each query and as the end test: a batch shorter than
        /// this is the last one.
        /// </summary>
        private const int SyncBatchSize = 500;

        private void btnSyncNow_Click(object sender, EventArgs e)
        {
            ManualSync();
        }

        /// <summary>Starts one sync of the POS streams on a background thread (button, tray item and timer).</summary>
        private void ManualSync()
        {
            // The checks run in this order: no token or store id means the store was never
            // activated, then a revoked license, then a sync already running. Each of them only
            // logs and returns.
            if (string.IsNullOrEmpty(state.agentToken) || config.storeId <= 0)
            {
                AppendLog("Sincronização ignorada: a loja ainda não foi ativada com um Código de Ativação.", "WARN");
                return;
            }
            if (state.isRevoked)
            {
                AppendLog("Sincronização bloqueada: a licença deste sincronizador foi revogada.", "WARN");
                return;
            }
            if (isSyncing)
            {
                AppendLog("Sincronização já em curso; pedido ignorado.", "INFO");
                return;
            }
            // Set on the calling thread before the work item is queued, so a request that arrives
            // before RunSync starts is already refused by the check above.
            isSyncing = true;
            RefreshStatusLabels();
            ThreadPool.QueueUserWorkItem(_ => RunSync());
        }

        private void RunSync()
        {
            try
            {
                // Captured once: every advance callback below writes into this object, and the
                // watermark lambdas read it again before each batch query.
                WatermarksData wm = state.watermarks;
                // The send window starts syncDays before today, or at syncStartDate when that
                // parses and is later. For example, with syncDays 30 and an unparsable start date,
                // syncStart is today minus 30 days.
                DateTime syncStart = DateTime.Today.AddDays(-state.syncDays);
                DateTime startDate;
                if (DateTime.TryParseExact(state.syncStartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out startDate) && startDate > syncStart) syncStart = startDate;

                int sent = 0;
                // One connection serves every stream, and the using block closes it even when a
                // stream throws.
                using (SqlConnection connection = new SqlConnection(BuildConnectionString(config.sqlServer, config.sqlPort, config.sqlDatabase, config.sqlUser, config.sqlPassword)))
                {
                    connection.Open();
                    // Documents are sent only when some document types are allowed. With an empty
                    // list this stream is skipped and its watermark stays put.
                    if (state.allowedDocs.Count > 0)
                    {
                        Dictionary<string, object> docFilter = new Dictionary<string, object> { { "@start", syncStart } };
                        // The names @doc0, @doc1… use the same index as the IN list built next, so
                        // for three allowed types the filter reads "tipodoc IN (@doc0, @doc1,
                        // @doc2)" and each name has a value.
                        for (int i = 0; i < state.allowedDocs.Count; i++) docFilter.Add("@doc" + i, state.allowedDocs[i]);
                        // ts >= @start keeps documents older than the send window out, even when
                        // the stored watermark is older still.
                        string filter = " AND ts >= @start AND tipodoc IN (" + string.Join(", ", state.allowedDocs.Select((doc, i) => "@doc" + i)) + ")";
                        sent += SyncStream(connection, "documentos", "ts", filter, docFilter, () => FromWatermark(wm.documentos_ts), rows =>
                        {
                            foreach (Dictionary<string, object> row in rows)
                            {
                                DateTime ts = (DateTime)row["ts"];
                                // Rows dated today update the today markers, and any other row
                                // sets history_target_date. Because rows arrive in ts order, the
                                // last row of each kind wins.
                                if (ts.Date == DateTime.Today)
                                {
                                    wm.today_date = ts.ToString("yyyy-MM-dd");
                                    wm.today_doc_ts = ToWatermark(ts);
                                }
                                else wm.history_target_date = ts.ToString("yyyy-MM-dd");
                            }
                            // Rows are ordered by ts, so the last row has the highest time and
                            // becomes the next lower bound.
                            wm.documentos_ts = ToWatermark((DateTime)rows.Last()["ts"]);
                        });
                    }
                    sent += SyncStream(connection, "pedidos", "id", "", null, () => wm.pedidos_id, rows =>
                    {
                        wm.pedidos_id = Convert.ToInt64(rows.Last()["id"]);
                        // The order's ts is kept as well, or set to null when that column is not a
                        // DateTime, for example DBNull.
                        wm.pedidos_ts = rows.Last()["ts"] is DateTime ? ToWatermark((DateTime)rows.Last()["ts"]) : null;
                    });
                    sent += SyncStream(connection, "caixa", "idcx", "", null, () => wm.caixa_idcx, rows => wm.caixa_idcx = Convert.ToInt64(rows.Last()["idcx"]));
                    sent += SyncStream(connection, "gaveta", "ts", "", null, () => FromWatermark(wm.gaveta_ts), rows => wm.gaveta_ts = ToWatermark((DateTime)rows.Last()["ts"]));
                    // Time-clock marks start from syncStart until a first batch sets ponto_ts.
                    sent += SyncStream(connection, "marcacoes", "ts", "", null, () => wm.ponto_ts == null ? syncStart : FromWatermark(wm.ponto_ts), rows => wm.ponto_ts = ToWatermark((DateTime)rows.Last()["ts"]));
                }
                AppendLog("Sincronização concluída: " + sent + " registo(s) enviados ao gateway.", "OK");
            }
            catch (LicenseRevokedException ex)
            {
                // A revoked license ends the run with a warning rather than an error. Streams
                // already sent keep their advanced watermarks.
                AppendLog("Sincronização interrompida: " + ex.Message, "WARN");
            }
            catch (Exception ex)
            {
                // Any other failure stops the remaining streams. Watermarks of batches already
                // posted stay saved, so the next run resumes from them.
                AppendLog("Erro na sincronização: " + ex.Message, "ERROR");
            }
            finally
            {
                isSyncing = false;
                RefreshStatusLabels();
            }
        }

        /// <summary>Sends one POS stream from its watermark in batches; the watermark moves only after the gateway accepted a batch.</summary>
        private int SyncStream(SqlConnection connection, string table, string column, string filter, Dictionary<string, object> filterValues, Func<object> watermark, Action<List<Dictionary<string, object>>> advance)
        {
            int sent = 0;
            while (true)
            {
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                // The watermark is compared with a strict greater-than and rows come back in
                // column order, so each page starts right after the last row of the previous page.
                using (SqlCommand command = new SqlCommand("SELECT TOP (@batch) * FROM " + table + " WITH (NOLOCK) WHERE " + column + " > @wm" + filter + " ORDER BY " + column, connection))
                {
                    command.Parameters.AddWithValue("@batch", SyncBatchSize);
                    // watermark() is called again for every page, after advance has moved it, so
                    // the query walks forward page by page.
                    command.Parameters.AddWithValue("@wm", watermark());
                    if (filterValues != null) foreach (KeyValuePair<string, object> value in filterValues) command.Parameters.AddWithValue(value.Key, value.Value);
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.GetValue(i);
                            rows.Add(row);
                        }
                    }
                }
                // An empty page ends the stream. A table whose new rows are an exact multiple of
                // the batch size ends this way, after one extra query.
                if (rows.Count == 0) break;

                // DBNull becomes JSON null, and DateTime becomes local POS time text without a
                // zone, e.g. 14:05:09.250 becomes "…T14:05:09.250". Other values pass through as
                // they are.
                List<Dictionary<string, object>> payload = rows.Select(row => row.ToDictionary(field => field.Key, field =>
                    field.Value is DBNull ? null : field.Value is DateTime ? ((DateTime)field.Value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : field.Value)).ToList();
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                HttpPost(config.serverUrl + "/api/edge-sync/ingest", js.Serialize(new { storeId = config.storeId, stream = table, rows = payload, agentVer = "2.6.0" }), state.agentToken);
                // If HttpPost throws, advance is skipped and the exception ends the run, so the
                // next run queries the same rows again. The lock matches the one btnResync_Click
                // takes when it swaps the watermarks.
                lock (state) advance(rows);
                // Saving after every batch means an interruption loses at most the current batch.
                SaveState();
                sent += rows.Count;
                // A short page means there are no more rows. For example, 1200 new rows go as 500,
                // 500 and 200, and the loop stops without a fourth query.
                if (rows.Count < SyncBatchSize) break;
            }
            if (sent > 0) AppendLog("Stream " + table + ": " + sent + " registo(s) enviados.", "OK");
            return sent;
        }

        /// <summary>Timestamp watermarks are ISO-8601 UTC; the POS keeps local times.</summary>
        private static DateTime FromWatermark(string watermark)
        {
            // RoundtripKind reads the trailing Z as UTC, and ToLocalTime turns the value back into
            // the POS's local clock for the SQL comparison.
            return DateTime.Parse(watermark, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
        }

        private static string ToWatermark(DateTime posTime)
        {
            // The POS value is taken as local time and then converted. For example, 10:00:00.125
            // local at UTC+1 becomes "…T09:00:00.125Z". Digits below milliseconds are dropped.
            return DateTime.SpecifyKind(posTime, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private void btnResync_Click(object sender, EventArgs e)
        {
            // A cancelled or refused PIN leaves the watermarks untouched.
            if (!PromptAdminPin("Repor Marcas de Água & Ressincronizar")) return;
            // A new WatermarksData replaces every stream's position, so each stream starts over
            // from what a fresh object holds.
            lock (state) state.watermarks = new WatermarksData();
            SaveState();
            RefreshStatusLabels();
            AppendLog("Marcas de água repostas: a ressincronizar todos os dados do POS.", "WARN");
            // If a sync is already running, ManualSync refuses this one, but the saved reset still
            // applies to the next run.
            ManualSync();
        }
    }
}
