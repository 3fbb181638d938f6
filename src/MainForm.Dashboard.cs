/*
 * Drives the agent window's look and status display, its tray presence, its logging and its admin
 * gate. Theme changes walk the whole control tree recursively, and RefreshStatusLabels turns the
 * config and state objects into label text and colours, always on the UI thread. Every log line
 * goes to three places: the on-screen log, a daily file, and a bounded in-memory queue that a
 * lazily started 60-second timer uploads in batches. Closing or minimising only hides the form, so
 * the agent keeps running from the tray until isExiting is set. The settings tab is added or
 * removed according to isConfigUnlocked, which only a correct PIN or the activation key can set.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

namespace CalnoMex.Edge.Agent
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Turns the SQL connection inputs and their helper buttons on or off together. Each
        /// control is checked for null so this can be called before all of them exist.
        /// </summary>
        private void SetSqlFieldsEnabled(bool enabled)
        {
            if (txtSqlServer != null) txtSqlServer.Enabled = enabled;
            if (numSqlPort != null) numSqlPort.Enabled = enabled;
            if (txtSqlDatabase != null) txtSqlDatabase.Enabled = enabled;
            if (txtSqlUser != null) txtSqlUser.Enabled = enabled;
            if (txtSqlPassword != null) txtSqlPassword.Enabled = enabled;
            if (btnTestSql != null) btnTestSql.Enabled = enabled;
            if (btnDetectZoneSoft != null) btnDetectZoneSoft.Enabled = enabled;
            if (btnBrowseXdl != null) btnBrowseXdl.Enabled = enabled;
        }

        /// <summary>
        /// SetDarkTheme receives the negation of the current flag. The lines after it read
        /// isDarkTheme again, so the stored uiTheme, the button caption and every recoloured
        /// control follow whatever value SetDarkTheme leaves behind.
        /// </summary>
        private void ApplyTheme()
        {
            SetDarkTheme(!isDarkTheme);
            config.uiTheme = isDarkTheme ? "dark" : "light";
            if (btnThemeToggle != null)
            {
                btnThemeToggle.Text = isDarkTheme ? "Tema: Escuro" : "Tema: Claro";
            }
            // tabConfig is themed on its own as well, because while the settings are locked it is
            // not in the tab control and the walk from the form cannot reach it.
            ApplyControlTheme(this);
            if (tabConfig != null)
            {
                ApplyControlTheme(tabConfig);
            }
            // The status labels are refreshed after the tree walk because ApplyControlTheme leaves
            // several of them alone, and their colours come from RefreshStatusLabels.
            RefreshStatusLabels();
            Invalidate(true);
        }

        /// <summary>
        /// Recolours one control from its type, its identity, its Tag or its geometry, then
        /// recurses into all of its children. The order of the type checks matters. TabPage derives
        /// from Panel, so it has to be matched first. RichTextBox and TextBox share a base class,
        /// so the rich text box is tested first to get the card background.
        /// </summary>
        private void ApplyControlTheme(Control ctrl)
        {
            if (ctrl == null) return;
            // Turning off mnemonics makes an '&' in a caption show literally instead of
            // underlining the next letter.
            if (ctrl is Label)
            {
                ((Label)ctrl).UseMnemonic = false;
            }
            if (ctrl is ButtonBase)
            {
                ((ButtonBase)ctrl).UseMnemonic = false;
            }

            if (ctrl == this || ctrl is TabPage)
            {
                ctrl.BackColor = BgApp;
                ctrl.ForeColor = InkPrimary;
            }
            else if (ctrl is Panel)
            {
                // A null Tag becomes an empty string, so untagged panels fall through to the
                // geometry tests.
                string tag = Convert.ToString(ctrl.Tag ?? "");
                if (tag == "accent")
                {
                    ctrl.BackColor = BrandOrange;
                }
                else if (tag == "border" || ctrl.Height == 1)
                {
                    ctrl.BackColor = BorderLight;
                }
                else if (ctrl.Dock == DockStyle.Top && ctrl.Height == 118)
                {
                    ctrl.BackColor = BgApp;
                }
                else if (ctrl.Dock == DockStyle.Bottom && ctrl.Height == 58)
                {
                    ctrl.BackColor = BgApp;
                }
                else if (ctrl.Dock == DockStyle.Top && ctrl.Height == 36)
                {
                    ctrl.BackColor = BgApp;
                }
                else if (ctrl == pnlZoneSoftBox)
                {
                    ctrl.BackColor = BgSubtle;
                }
                else
                {
                    ctrl.BackColor = BgCard;
                }
                ctrl.Invalidate();
            }
            else if (ctrl is RichTextBox)
            {
                ctrl.BackColor = BgCard;
                ctrl.ForeColor = InkPrimary;
            }
            else if (ctrl is TextBox || ctrl is NumericUpDown)
            {
                ctrl.BackColor = BgSubtle;
                ctrl.ForeColor = InkPrimary;
            }
            else if (ctrl is CheckBox)
            {
                ctrl.ForeColor = InkSecondary;
            }
            else if (ctrl is Button)
            {
                Button btn = (Button)ctrl;
                // Primary action buttons are matched by reference, or by caption for buttons built
                // without a field. A caption check with Contains still matches if the text is
                // extended.
                if (btn == btnSyncNow || btn == btnOnboardStart || (btn.Text != null && btn.Text.Contains("Ativar Código")))
                {
                    btn.BackColor = BrandOrange;
                    btn.ForeColor = Color.White;
                }
                else if (btn == btnSave || (btn.Text != null && btn.Text == "Guardar Tudo"))
                {
                    btn.BackColor = BrandOrange;
                    btn.ForeColor = Color.White;
                }
                else if (btn.Text != null && btn.Text.Contains("Repor Marcas"))
                {
                    // The reset button gets a red-tinted pair of colours that depends on the
                    // current theme. Its text keeps RedErr in both themes.
                    btn.BackColor = isDarkTheme ? Color.FromArgb(45, 22, 26) : Color.FromArgb(254, 242, 242);
                    btn.ForeColor = RedErr;
                    btn.FlatAppearance.BorderColor = isDarkTheme ? Color.FromArgb(95, 33, 40) : Color.FromArgb(254, 202, 202);
                }
                else if (btn == btnUnlockSql)
                {
                    btn.BackColor = isDarkTheme ? Color.FromArgb(46, 35, 18) : Color.FromArgb(254, 243, 199);
                    btn.ForeColor = AmberWarn;
                    btn.FlatAppearance.BorderColor = AmberWarn;
                }
                else
                {
                    btn.BackColor = BgSubtle;
                    btn.ForeColor = InkSecondary;
                    btn.FlatAppearance.BorderColor = BorderLight;
                }
            }
            else if (ctrl is Label)
            {
                // Labels that have their own paint or colour logic only get an Invalidate here.
                // Small bold captions (7pt or less) are muted.
                Label lbl = (Label)ctrl;
                if (lbl == lblHeaderTitle)
                {
                    lbl.Invalidate();
                }
                else if (lbl == lblHeaderStoreVal)
                {
                    lbl.BackColor = BgSubtle;
                    lbl.ForeColor = InkPrimary;
                    lbl.Invalidate();
                }
                else if (lbl == lblGlobalStatus)
                {
                    lbl.BackColor = BgSubtle;
                    lbl.Invalidate();
                }
                else if (lbl.Font != null && lbl.Font.Size <= 7f && lbl.Font.Bold)
                {
                    lbl.ForeColor = InkMuted;
                }
                else
                {
                    // Section headings are matched by the start of their uppercase text, so
                    // changing a heading's wording takes it out of this branch.
                    if (lbl.Text != null && (lbl.Text.StartsWith("GATEWAY CLOUD") ||
                        lbl.Text.StartsWith("BASE DE DADOS") ||
                        lbl.Text.StartsWith("MARCAS DE ÁGUA") ||
                        lbl.Text.StartsWith("MANUTENÇÃO") ||
                        lbl.Text.StartsWith("LOJA, CHAVE") ||
                        lbl.Text.StartsWith("MOTOR SQL")))
                    {
                        lbl.ForeColor = InkPrimary;
                    }
                    else if (lbl == lblSum1Val || lbl == lblSum2Val || lbl == lblInfoStoreVal || lbl == lblInfoSqlDbVal || (lbl.Font != null && lbl.Font.Bold && lbl != lblSum4Val && lbl != lblInfoStatusVal && lbl != lblInfoXdlPathVal && lbl != lblZoneSoftFile && lbl != lblOnboardStatus && lbl != lblTokenStatus))
                    {
                        lbl.ForeColor = InkPrimary;
                    }
                    else if (lbl != lblSum4Val && lbl != lblInfoStatusVal && lbl != lblInfoXdlPathVal && lbl != lblZoneSoftFile && lbl != lblOnboardStatus && lbl != lblTokenStatus && lbl != lblSum3Val && lbl != lblSum3Sub)
                    {
                        lbl.ForeColor = InkSecondary;
                    }
                }
            }

            foreach (Control child in ctrl.Controls)
            {
                ApplyControlTheme(child);
            }
        }

        /// <summary>
        /// Flips between the locked and unlocked settings states. Unlocking needs PromptAdminPin to
        /// return true. Locking needs no check, and it saves everything before the tab disappears.
        /// </summary>
        private void ToggleConfigLock()
        {
            if (!isConfigUnlocked)
            {
                bool ok = PromptAdminPin("Acesso às Configurações do Sincronizador");
                if (ok)
                {
                    isConfigUnlocked = true;
                    // The Contains check stops the tab from being added twice if the page is
                    // already present.
                    if (!tabControl.TabPages.Contains(tabConfig))
                    {
                        tabControl.TabPages.Add(tabConfig);
                    }
                    ApplyControlTheme(tabConfig);

                    // ZoneSoft auto-detection runs only when either the stored database name or
                    // the visible field is empty. A detected config is applied only if it reports
                    // Found and a non-empty Database.
                    if (string.IsNullOrEmpty(config.sqlDatabase) || (txtSqlDatabase != null && string.IsNullOrEmpty(txtSqlDatabase.Text)))
                    {
                        ZoneSoftConfig detected = ZoneSoftDetector.AutoDetect(false);
                        if (detected != null && detected.Found && !string.IsNullOrEmpty(detected.Database))
                        {
                            ApplyZoneSoftConfig(detected, false);
                        }
                    }

                    tabControl.SelectedTab = tabConfig;
                    btnConfigLock.Text = "Trancar Config.";
                    btnConfigLock.BackColor = BgSubtle;
                    if (btnSave != null) btnSave.Visible = true;
                    AppendLog("Acesso a configurações desbloqueado com sucesso por PIN.", "OK");
                }
            }
            else
            {
                // The flag is cleared before SaveAllConfigs runs, so anything that reads
                // isConfigUnlocked during the save already sees the locked state.
                isConfigUnlocked = false;
                SaveAllConfigs();
                if (tabControl.TabPages.Contains(tabConfig))
                {
                    tabControl.TabPages.Remove(tabConfig);
                }
                tabControl.SelectedTab = tabLogs;
                btnConfigLock.Text = "Configurações";
                btnConfigLock.BackColor = BgSubtle;
                if (btnSave != null) btnSave.Visible = false;

                RefreshStatusLabels();
                AppendLog("Configurações guardadas e trancadas.", "INFO");
            }
        }

        // =====================================================================
        // DASHBOARD UI UPDATES & SYSTEM TRAY INTEGRATION
        // =====================================================================
        private void RefreshStatusLabels()
        {
            // Timers and worker threads may call this. BeginInvoke queues the refresh on the UI
            // thread and returns without waiting.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(RefreshStatusLabels));
                return;
            }

            // The store counts as onboarded only with both a non-empty agent token and a storeId
            // above zero. Example: storeId 12 without a token is still pending.
            bool isOnboarded = !(string.IsNullOrEmpty(state.agentToken) || config.storeId <= 0);
            // Example: storeId 12 with storeName "Centro" gives "Loja #12 · Centro". storeId 12
            // with no name gives "Loja #12". storeId 0 gives "Loja Não Definida".
            string storeDisplay = (config.storeId > 0) ? ("Loja #" + config.storeId + (!string.IsNullOrEmpty(state.storeName) ? (" · " + state.storeName) : "")) : "Loja Não Definida";

            if (lblHeaderStoreVal != null)
            {
                lblHeaderStoreVal.Text = storeDisplay;
                lblHeaderStoreVal.BackColor = BgSubtle;
                lblHeaderStoreVal.ForeColor = BrandOrange;
                lblHeaderStoreVal.Invalidate();
            }
            if (lblFooterBrand != null)
            {
                lblFooterBrand.Text = "CALNOMEX Cockpit Sync v2.6.0 · " + storeDisplay;
            }
            if (lblSum1Val != null)
            {
                lblSum1Val.Text = config.serverUrl.Replace("https://", "").Replace("http://", "");
            }
            if (lblSum2Val != null)
            {
                string dbName = string.IsNullOrEmpty(config.sqlDatabase) ? "(auto-deteção .xdl)" : config.sqlDatabase;
                lblSum2Val.Text = config.sqlServer + ":" + config.sqlPort + " / " + dbName;
            }
            if (lblSum3Val != null)
            {
                lblSum3Val.Text = storeDisplay;
                lblSum3Val.ForeColor = isOnboarded ? InkPrimary : AmberWarn;
            }
            if (lblSum3Sub != null)
            {
                lblSum3Sub.Text = isOnboarded ? "Chave & ID Coincidentes" : "Indique Nº Loja + Chave";
                lblSum3Sub.ForeColor = isOnboarded ? GreenOk : AmberWarn;
            }
            if (lblSum4Val != null)
            {
                // isSyncing takes priority, so the live-sync caption replaces the AutoStart text
                // while a cycle runs.
                if (isSyncing)
                {
                    lblSum4Val.Text = "A Sincronizar POS...";
                    lblSum4Val.ForeColor = Color.FromArgb(56, 189, 248);
                }
                else
                {
                    lblSum4Val.Text = config.autoStart ? "Tempo Real · AutoStart ON" : "Tempo Real Ativo";
                    lblSum4Val.ForeColor = GreenOk;
                }
            }
            if (lblSum4Sub != null)
            {
                lblSum4Sub.Text = "Ciclo " + config.pollIntervalSeconds + "s · Instância Única";
            }

            if (lblGlobalStatus != null)
            {
                // Revocation outranks both syncing and onboarding. The revoked text goes through
                // SetGlobalStatus, which turns it red because it contains "REVOGADA" and also
                // updates the tray tooltip.
                if (state.isRevoked)
                {
                    SetGlobalStatus("● LICENÇA REVOGADA - BLOQUEADO", RedErr);
                }
                else if (isSyncing)
                {
                    lblGlobalStatus.Text = "● A SINCRONIZAR";
                    if (isDarkTheme)
                    {
                        lblGlobalStatus.BackColor = Color.FromArgb(18, 38, 54);
                        lblGlobalStatus.ForeColor = BrandBlue;
                    }
                    else
                    {
                        lblGlobalStatus.BackColor = Color.FromArgb(224, 242, 254);
                        lblGlobalStatus.ForeColor = BrandBlue;
                    }
                }
                else if (isOnboarded)
                {
                    lblGlobalStatus.Text = "● ONLINE · ATIVO";
                    lblGlobalStatus.BackColor = isDarkTheme ? Color.FromArgb(16, 42, 35) : Color.FromArgb(236, 253, 245);
                    lblGlobalStatus.ForeColor = GreenOk;
                }
                else
                {
                    lblGlobalStatus.Text = "● A EMPARELHAR";
                    lblGlobalStatus.BackColor = isDarkTheme ? Color.FromArgb(46, 35, 18) : Color.FromArgb(254, 243, 199);
                    lblGlobalStatus.ForeColor = AmberWarn;
                }
                lblGlobalStatus.Invalidate();
            }

            // Populate Diagnostic & Footer specs
            if (lblInfoStoreVal != null) lblInfoStoreVal.Text = storeDisplay;
            if (lblInfoCloudVal != null) lblInfoCloudVal.Text = config.serverUrl;
            if (lblInfoStatusVal != null)
            {
                lblInfoStatusVal.Text = isOnboarded
                    ? "● Emparelhado (Loja #" + config.storeId + " + Token Ativo)"
                    : "● Pendente (Introduza Nº Loja + Chave)";
                lblInfoStatusVal.ForeColor = isOnboarded ? GreenOk : AmberWarn;
            }
            if (lblInfoModeVal != null)
            {
                lblInfoModeVal.Text = "Unidirecional ZSREST · Ciclo " + config.pollIntervalSeconds + "s · AutoStart " + (config.autoStart ? "ON" : "OFF");
            }
            if (lblInfoSqlHostVal != null) lblInfoSqlHostVal.Text = config.sqlServer + ":" + config.sqlPort;
            if (lblInfoSqlDbVal != null) lblInfoSqlDbVal.Text = string.IsNullOrEmpty(config.sqlDatabase) ? "(Não configurada)" : config.sqlDatabase;
            if (lblInfoSqlUserVal != null) lblInfoSqlUserVal.Text = config.sqlUser;
            if (lblInfoXdlPathVal != null)
            {
                // The path of the last detected .xdl file wins. Without one, the text says whether
                // credentials were stored or auto-detection is in use, based on whether
                // sqlDatabase is set.
                lblInfoXdlPathVal.Text = !string.IsNullOrEmpty(lastDetectedXdlPath)
                    ? lastDetectedXdlPath
                    : (!string.IsNullOrEmpty(config.sqlDatabase) ? "Credenciais SQL gravadas em config.json" : "Auto-Deteção ZSRest.xdl Ativa");
            }
            if (lblInfoDocsVal != null)
            {
                // Each watermark piece appears only when its timestamp is non-empty. Example:
                // today_doc_ts "10:15" with no history date gives "Hoje: 10:15".
                string histStr = !string.IsNullOrEmpty(state.watermarks.history_target_date) ? (" · Hist: " + state.watermarks.history_target_date) : "";
                string hojeBadge = !string.IsNullOrEmpty(state.watermarks.today_doc_ts) ? ("Hoje: " + state.watermarks.today_doc_ts) : "Hoje (Tempo Real Ativo)";
                lblInfoDocsVal.Text = hojeBadge + histStr;
            }
            if (lblInfoPedidosVal != null)
            {
                lblInfoPedidosVal.Text = "ID #" + state.watermarks.pedidos_id + (!string.IsNullOrEmpty(state.watermarks.pedidos_ts) ? (" (" + state.watermarks.pedidos_ts + ")") : "");
            }
            if (lblInfoCaixaVal != null)
            {
                lblInfoCaixaVal.Text = "ID #" + state.watermarks.caixa_idcx + (!string.IsNullOrEmpty(state.watermarks.gaveta_ts) ? (" · Gaveta: " + state.watermarks.gaveta_ts) : "");
            }
            if (lblInfoPontoVal != null)
            {
                lblInfoPontoVal.Text = !string.IsNullOrEmpty(state.watermarks.ponto_ts) ? state.watermarks.ponto_ts : "Tabela marcacoes monitorizada";
            }
        }

        /// <summary>
        /// Builds the tray menu and icon once. The header caption and tooltip contain storeId as it
        /// was at build time, and they do not change if the store number changes later.
        /// SetGlobalStatus does rewrite the tooltip.
        /// </summary>
        private void BuildTrayMenu()
        {
            trayMenu = new ContextMenuStrip();
            var lblHeader = trayMenu.Items.Add("CALNOMEX Cockpit Sync (Loja #" + config.storeId + ")", null, (s, e) => ShowFromTray());
            lblHeader.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Sincronizar Agora", null, (s, e) => ManualSync());
            // This is the same toggle as the theme button, so each click flips between light and
            // dark.
            trayMenu.Items.Add("Alternar Tema (Claro / Escuro)", null, (s, e) => ApplyTheme());
            trayMenu.Items.Add("Instalar Serviço & Arranque Automático...", null, (s, e) => InstallServiceAndAutoStart());
            trayMenu.Items.Add("Configurações...", null, (s, e) => ShowFromTray());
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Sair Definitivamente", null, (s, e) => ExitApplication());

            trayIcon = new NotifyIcon
            {
                Text = "CALNOMEX Cockpit Sync - Loja #" + config.storeId,
                Icon = GetAppIcon(),
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            trayIcon.DoubleClick += (s, e) => ShowFromTray();
        }

        /// <summary>
        /// ShowInTaskbar stays false, so even a restored window is reached only through the tray.
        /// Activate and BringToFront move it above other windows.
        /// </summary>
        private void ShowFromTray()
        {
            ShowInTaskbar = false;
            this.Show();
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// If the form starts minimised it hides as soon as it is shown, so the agent starts in the
        /// tray.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ShowInTaskbar = false;
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
            }
        }

        /// <summary>
        /// Minimising at any time hides the form instead of leaving it in the taskbar.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ShowInTaskbar = false;
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is intercepted. Closes for other reasons, such as a Windows
            // shutdown, or any close once isExiting is true, go through to the base handler.
            if (e.CloseReason == CloseReason.UserClosing && !isExiting)
            {
                e.Cancel = true;
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                Hide();
                trayIcon.ShowBalloonTip(1500, "CALNOMEX Cockpit Sync", "O sincronizador continua ativo apenas na área de notificações (System Tray).", ToolTipIcon.Info);
                return;
            }
            base.OnFormClosing(e);
        }

        // =====================================================================
        // LOGGING, LICENCE REVOCATION & SECURITY
        // =====================================================================
        private void AppendLog(string message, string level = "INFO")
        {
            // Safe to call from any thread. The call is re-posted to the control's UI thread with
            // the same arguments.
            if (rtbLogs.InvokeRequired)
            {
                rtbLogs.BeginInvoke(new Action(() => AppendLog(message, level)));
                return;
            }

            string timeStr = DateTime.Now.ToString("HH:mm:ss");
            string line = string.Format("[{0}] [{1}] {2}\n", timeStr, level, message);

            Color color = InkSecondary;
            // Levels are compared as exact, case-sensitive strings. An unknown level such as
            // "DEBUG" gets the secondary colour.
            if (level == "OK") color = GreenOk;
            else if (level == "WARN") color = AmberWarn;
            else if (level == "ERROR") color = RedErr;

            // The caret is moved to the end with an empty selection before the colour is set, so
            // the colour applies only to the text appended next.
            rtbLogs.SelectionStart = rtbLogs.TextLength;
            rtbLogs.SelectionLength = 0;
            rtbLogs.SelectionColor = color;
            rtbLogs.AppendText(line);
            rtbLogs.ScrollToCaret();

            // =================================================================
            // REAL-TIME LOG FILE FILING (BACK-OFFICE TROUBLESHOOTING)
            // =================================================================
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string logsDir = Path.Combine(baseDir, "logs");
                if (!Directory.Exists(logsDir)) Directory.CreateDirectory(logsDir);

                // One file per local calendar day. Example: sync-2024-03-05.log. Any IO failure is
                // swallowed, so a read-only folder never stops on-screen logging or the cloud
                // upload.
                string logFile = Path.Combine(logsDir, string.Format("sync-{0:yyyy-MM-dd}.log", DateTime.Now));
                string fileLine = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine);
                File.AppendAllText(logFile, fileLine, Encoding.UTF8);
            }
            catch { }
            // =================================================================

            // Silently enqueue to the cloud logs dashboard
            EnqueueCloudLog(level, message);

            // Silently upload ERROR records to the cloud dashboard feed
            if (level == "ERROR")
            {
                // Errors go to the server twice: once in the batched log queue and once at once
                // through SendErrorReport.
                SendErrorReport("agent-sync", message);
            }
        }

        /// <summary>
        /// Adds one log record to the shared concurrent queue and starts the flush timer on first
        /// use. Records hold the UTC time in round-trip format, the severity, and the message cut
        /// to 4000 characters, with null becoming an empty string.
        /// </summary>
        private void EnqueueCloudLog(string severity, string message)
        {
            try
            {
                Dictionary<string, string> discarded;
                // The queue is capped at 5000 records by dequeuing the oldest first. The loop
                // stops if TryDequeue fails, so an emptied queue cannot spin it.
                while (cloudLogQueue.Count >= 5000 && cloudLogQueue.TryDequeue(out discarded))
                {
                    // drop oldest entries to bound memory
                }
                cloudLogQueue.Enqueue(new Dictionary<string, string>() {
                    { "t", DateTime.UtcNow.ToString("o") },
                    { "l", severity },
                    { "m", message != null && message.Length > 4000 ? message.Substring(0, 4000) : (message ?? "") }
                });
                if (cloudLogTimer == null)
                {
                    // The first flush runs 60 seconds after the first log, then every 60 seconds.
                    // The callback runs on a thread-pool thread, not the UI thread.
                    cloudLogTimer = new System.Threading.Timer(_ => FlushCloudLogs(), null, 60000, 60000);
                }
            }
            catch { }
        }

        private void FlushCloudLogs()
        {
            // The exchange lets only one flush run at a time. A tick that arrives while a flush is
            // running returns at once, and the finally block resets the flag.
            if (Interlocked.Exchange(ref cloudLogFlushing, 1) == 1) return;
            try
            {
                // Without a server URL or token, nothing is dequeued, so records wait in the queue
                // (still capped at 5000) until onboarding completes.
                if (string.IsNullOrEmpty(config.serverUrl) || string.IsNullOrEmpty(state.agentToken)) return;
                List<Dictionary<string, string>> batch = new List<Dictionary<string, string>>();
                Dictionary<string, string> item;
                // Each flush sends at most 500 records. Example: 1200 queued records take three
                // ticks (500, 500, 200) to drain.
                while (batch.Count < 500 && cloudLogQueue.TryDequeue(out item))
                {
                    batch.Add(item);
                }
                if (batch.Count == 0) return;
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    HttpPost(config.serverUrl + "/api/edge-sync/agent-logs", js.Serialize(new { logs = batch, storeId = config.storeId, agentVer = "2.6.0" }), state.agentToken);
                }
                catch
                {
                    // A failed post puts the batch back at the tail of the queue, so those records
                    // come after anything logged in between.
                    foreach (var entry in batch)
                    {
                        cloudLogQueue.Enqueue(entry);
                    }
                }
            }
            catch { }
            finally
            {
                Interlocked.Exchange(ref cloudLogFlushing, 0);
            }
        }

        /// <summary>
        /// Without a server URL or token the report is dropped. It is not queued. Otherwise the
        /// post runs on the thread pool so the caller never waits for the network, and any failure
        /// there is swallowed.
        /// </summary>
        private void SendErrorReport(string source, string message, string stackTrace = null)
        {
            try
            {
                if (string.IsNullOrEmpty(config.serverUrl) || string.IsNullOrEmpty(state.agentToken)) return;
                ThreadPool.QueueUserWorkItem(delegate (object s)
                {
                    try
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        string payload = serializer.Serialize(new
                        {
                            source = source,
                            message = message,
                            stackTrace = stackTrace,
                            severity = "ERROR",
                            storeId = config.storeId,
                            agentVer = "2.6.0"
                        });
                        HttpPost(config.serverUrl + "/api/edge-sync/agent-error", payload, state.agentToken);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Marshalled to the UI thread because it touches controls and shows a modal box. The
        /// revoked flag is saved first, so it survives a restart before the dialog is closed.
        /// </summary>
        private void HandleLicenseRevoked()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(HandleLicenseRevoked));
                return;
            }

            state.isRevoked = true;
            SaveState();
            if (syncTimer != null) syncTimer.Stop();
            StopCloudLogTimer();
            SetGlobalStatus("● LICENÇA REVOGADA - BLOQUEADO", RedErr);
            AppendLog("ALERTA CRÍTICO: A licença deste sincronizador foi revogada/suspensa pelo servidor central. Todas as transmissões foram bloqueadas.", "ERROR");
            MessageBox.Show(this, "A licença deste sincronizador foi revogada ou suspensa no painel de administração.\nO agente foi bloqueado e as transmissões foram interrompidas.", "Licença Revogada", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Shows a modal PIN dialog and returns true only on OK with matching input. The using
        /// block disposes the dialog, including when it is cancelled.
        /// </summary>
        private bool PromptAdminPin(string actionName)
        {
            using (Form p = new Form())
            {
                p.Text = "Autenticação de Administrador";
                p.Width = 420;
                p.Height = 220;
                p.FormBorderStyle = FormBorderStyle.FixedDialog;
                p.StartPosition = FormStartPosition.CenterParent;
                p.MaximizeBox = false;
                p.MinimizeBox = false;
                p.BackColor = BgCard;
                p.ForeColor = InkPrimary;

                try { p.Icon = GetAppIcon(); } catch { }

                Label lblMsg = new Label() { Text = "Ação protegida: " + actionName + "\nInsira o PIN de Administrador (definido na app do cliente):", Location = new Point(20, 18), Size = new Size(365, 38), Font = new Font("Segoe UI", 9F, FontStyle.Regular), ForeColor = InkSecondary };
                TextBox txtPin = new TextBox() { Location = new Point(20, 64), Width = 365, Height = 30, UseSystemPasswordChar = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), BackColor = BgSubtle, ForeColor = InkPrimary, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center };

                Button btnOk = new Button() { Text = "Confirmar", DialogResult = DialogResult.OK, Location = new Point(175, 118), Width = 100, Height = 32, BackColor = BrandOrange, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand };
                btnOk.FlatAppearance.BorderSize = 0;

                Button btnCancel = new Button() { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(285, 118), Width = 100, Height = 32, BackColor = BgSubtle, ForeColor = InkSecondary, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Regular), Cursor = Cursors.Hand };
                btnCancel.FlatAppearance.BorderColor = BorderLight;

                p.Controls.AddRange(new Control[] { lblMsg, txtPin, btnOk, btnCancel });
                // Enter triggers Confirmar and Esc triggers Cancelar, because of the AcceptButton
                // and CancelButton settings.
                p.AcceptButton = btnOk;
                p.CancelButton = btnCancel;

                if (p.ShowDialog(this) == DialogResult.OK)
                {
                    string entered = txtPin.Text.Trim();
                    // A PIN in config takes precedence over the one in state, and both are
                    // trimmed. If neither is set, expected is null. The trimmed input is never
                    // null, so it cannot match, and only the activation key can unlock.
                    string expected = string.IsNullOrEmpty(config.securityPin) ? (string.IsNullOrEmpty(state.securityPin) ? null : state.securityPin.Trim()) : config.securityPin.Trim();

                    // The PIN comparison is exact and case-sensitive. The activation key is
                    // compared case-insensitively after trimming.
                    if (entered == expected || (!string.IsNullOrEmpty(config.activationKey) && entered.Equals(config.activationKey.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                    else
                    {
                        MessageBox.Show(this, "PIN incorreto. Acesso restrito a administradores autorizados.\n\n(O PIN é o definido nas configurações da sua empresa na consola web).", "Segurança CalnoMex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the status text and picks the colour set from keywords in the text, not from the
        /// color parameter. Contains is case-sensitive, so "Sincronizar" matches only in that exact
        /// casing.
        /// </summary>
        private void SetGlobalStatus(string statusText, Color color)
        {
            if (lblGlobalStatus.InvokeRequired)
            {
                lblGlobalStatus.BeginInvoke(new Action(() => SetGlobalStatus(statusText, color)));
                return;
            }

            lblGlobalStatus.Text = statusText;

            if (statusText.Contains("ONLINE") || statusText.Contains("Ativo") || statusText.Contains("Ligado"))
            {
                lblGlobalStatus.BackColor = isDarkTheme ? Color.FromArgb(16, 42, 35) : Color.FromArgb(236, 253, 245);
                lblGlobalStatus.ForeColor = GreenOk;
            }
            else if (statusText.Contains("Sincronizar") || statusText.Contains("Atualizar"))
            {
                lblGlobalStatus.BackColor = isDarkTheme ? Color.FromArgb(18, 38, 54) : Color.FromArgb(224, 242, 254);
                lblGlobalStatus.ForeColor = BrandBlue;
            }
            else if (statusText.Contains("REVOGADA") || statusText.Contains("ERRO") || statusText.Contains("Erro"))
            {
                lblGlobalStatus.BackColor = isDarkTheme ? Color.FromArgb(45, 22, 26) : Color.FromArgb(254, 242, 242);
                lblGlobalStatus.ForeColor = RedErr;
            }
            else
            {
                lblGlobalStatus.BackColor = isDarkTheme ? Color.FromArgb(46, 35, 18) : Color.FromArgb(254, 243, 199);
                lblGlobalStatus.ForeColor = AmberWarn;
            }
            lblGlobalStatus.Invalidate();

            // The bullet is removed and the tooltip is cut to 63 characters. Example: the revoked
            // text becomes "CALNOMEX Cockpit Sync (LICENÇA REVOGADA - BLOQUEADO)", which is 52
            // characters and fits.
            string trayTxt = "CALNOMEX Cockpit Sync (" + statusText.Replace("● ", "") + ")";
            trayIcon.Text = trayTxt.Length > 63 ? trayTxt.Substring(0, 63) : trayTxt;
        }

        /// <summary>
        /// Empty or null input gives an empty string. The prefix on the output records which method
        /// produced it.
        /// </summary>
        public static string EncryptData(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                // DPAPI with LocalMachine scope binds the ciphertext to this computer rather than
                // to one user account. EncryptionEntropy has to be the same when the data is
                // decrypted.
                byte[] encrypted = ProtectedData.Protect(data, EncryptionEntropy, DataProtectionScope.LocalMachine);
                return "ENC:DPAPI:" + Convert.ToBase64String(encrypted);
            }
            catch
            {
                // Any failure of the protection call falls back to SoftEncode, tagged with a
                // different prefix.
                return "ENC:AES:" + SoftEncode(plainText);
            }
        }
    }
}
