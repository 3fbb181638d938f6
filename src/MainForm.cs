/*
 * Builds the agent's whole window in one pass: a fixed-size form with a header, a tab control and
 * a footer. The header holds a brand row and four summary cards, and the tab control gets a log
 * page and a status page, while a configuration page is also built. Every value shown comes from
 * the config and state members, read once while InitUI runs, so both must already be loaded and
 * non-null. Controls that other handlers in this partial class need are stored in fields, and the
 * rest stay local. Each button is wired here to a handler method of this form, and each card
 * border to a shared paint method.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalnoMex.Edge.Agent
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates, places and wires every control, then adds the three top-level regions last.
        /// Nothing here clears existing controls, so calling it a second time would add a second
        /// full set of header, tabs and footer to the form. Read-only info labels such as
        /// lblInfoStoreVal are created without text, so they stay blank until other code assigns
        /// them.
        /// </summary>
        private void InitUI()
        {
            // The title prints config.storeId as it stands, so an unset store shows as "Loja #0".
            // The header badge and the summary card instead switch to a text message when the id
            // is 0 or less.
            this.Text = "CALNOMEX Cockpit Sync (Loja #" + config.storeId + ")";
            // Size, MinimumSize and MaximumSize are all 820x560, and FixedSingle with no maximize
            // box blocks resizing. Every absolute Location below relies on this, because the cards
            // and buttons are laid out for an 820-pixel-wide window and never reflow.
            this.Size = new Size(820, 560);
            this.MinimumSize = new Size(820, 560);
            this.MaximumSize = new Size(820, 560);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            // With ShowInTaskbar off, the window has no taskbar button. The only ways back to it
            // are whatever the form itself offers, such as the tray handling reached through
            // btnMinimizeFooter.
            this.ShowInTaskbar = false;
            this.AutoScroll = false;
            this.Icon = GetAppIcon();
            // Controls with no Font of their own inherit this 8.75 pt Segoe UI from the form. Most
            // controls below set an explicit size anyway, so changing this value affects only the
            // ones that don't.
            this.Font = new Font("Segoe UI", 8.75f, FontStyle.Regular);
            // BgApp, InkPrimary and the other palette members are copied into BackColor and
            // ForeColor once, at creation. Changing the palette later does not recolour these
            // controls unless other code walks them again. The border paint lambdas further down
            // differ: they read BorderLight each time they paint.
            this.BackColor = BgApp;
            this.ForeColor = InkPrimary;

            // The height of 118 is exactly the 60-pixel brand row plus the 58-pixel summary strip.
            // If either child height changes, this value must change with it, or the two docked
            // children will overlap or leave a gap.
            Panel pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 118;
            pnlHeader.BackColor = BgApp;

            // This is the brand row. Its logo, labels and buttons use absolute positions, while
            // the 3-pixel accent strip and 1-pixel border inside it are docked to its top and
            // bottom edges.
            Panel pnlHeaderTop = new Panel();
            pnlHeaderTop.Dock = DockStyle.Top;
            pnlHeaderTop.Height = 60;
            pnlHeaderTop.BackColor = BgCard;

            // The strip sits over y 0 to 3 of the brand row. The absolutely placed children start
            // at y 9 or lower, so the strip never covers them.
            Panel pnlOrange = new Panel();
            pnlOrange.Dock = DockStyle.Top;
            pnlOrange.Height = 3;
            pnlOrange.BackColor = BrandOrange;
            pnlOrange.Tag = "accent";

            Panel pnlHeaderBorder = new Panel();
            pnlHeaderBorder.Dock = DockStyle.Bottom;
            pnlHeaderBorder.Height = 1;
            pnlHeaderBorder.BackColor = BorderLight;
            // The Tag strings "accent" and "border" are the only thing that sets these two strips
            // apart from the other panels. Nothing in InitUI reads them.
            pnlHeaderBorder.Tag = "border";

            // The logo occupies x 16 to 52, and the title and strapline start at x 62. That leaves
            // a 10-pixel gutter between the logo and the text column.
            picLogo = new PictureBox();
            picLogo.Location = new Point(16, 12);
            picLogo.Size = new Size(36, 36);
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.BackColor = Color.Transparent;
            picLogo.Image = GetBrandLogo();

            lblHeaderTitle = new Label();
            // The text stays empty on purpose. The brand word is drawn by the Paint handler below,
            // so a non-empty Text would be drawn by the label as well, on top of the custom run.
            lblHeaderTitle.Text = "";
            lblHeaderTitle.Location = new Point(62, 9);
            lblHeaderTitle.Size = new Size(305, 23);
            lblHeaderTitle.AutoSize = false;
            lblHeaderTitle.BackColor = Color.Transparent;
            // The font is created once and captured by the lambda. Every repaint reuses this
            // single instance instead of allocating a new Font on each Paint event.
            Font headerTitleFont = new Font("Segoe UI", 11f, FontStyle.Bold);
            // DrawTextRun receives "CalnoMex", a 220x23 rectangle at the label's origin, the bold
            // font and two brand colours. The 220-pixel box sits inside the 305-pixel label, so
            // the right-hand part of the label stays blank.
            lblHeaderTitle.Paint += (s, ev) => DrawTextRun(ev.Graphics, "CalnoMex", new Rectangle(0, 0, 220, 23), headerTitleFont, BrandOrange, BrandBlue);

            Label lblHeaderStrapline = new Label();
            lblHeaderStrapline.Text = "v2.6.0 · F&B Forensic & Analytics · Conector POS Assinado";
            lblHeaderStrapline.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
            lblHeaderStrapline.ForeColor = InkMuted;
            lblHeaderStrapline.Location = new Point(62, 32);
            lblHeaderStrapline.Size = new Size(305, 18);
            lblHeaderStrapline.AutoSize = false;

            btnThemeToggle = new Button();
            // The caption is set from isDarkTheme at build time, so that flag must already hold
            // the active theme before InitUI runs. After that, the label changes only if
            // btnThemeToggle_Click or other code rewrites it.
            btnThemeToggle.Text = isDarkTheme ? "Tema: Escuro" : "Tema: Claro";
            btnThemeToggle.Location = new Point(372, 15);
            btnThemeToggle.Size = new Size(92, 30);
            btnThemeToggle.BackColor = BgSubtle;
            btnThemeToggle.ForeColor = InkSecondary;
            btnThemeToggle.FlatStyle = FlatStyle.Flat;
            btnThemeToggle.FlatAppearance.BorderColor = BorderLight;
            btnThemeToggle.Font = new Font("Segoe UI", 7.75f, FontStyle.Bold);
            btnThemeToggle.Cursor = Cursors.Hand;
            btnThemeToggle.Click += new EventHandler(btnThemeToggle_Click);

            lblHeaderStoreVal = new Label();
            // When the store id is above 0, the badge shows the number plus the name if there is
            // one. Id 12 with storeName "Centro" gives "Loja #12 · Centro", an empty or null name
            // gives "Loja #12", and an id of 0 or below gives "Loja Não Definida". AutoEllipsis
            // trims long names to fit the 164-pixel width.
            lblHeaderStoreVal.Text = config.storeId > 0 ? ("Loja #" + config.storeId + (string.IsNullOrEmpty(state.storeName) ? "" : " · " + state.storeName)) : "Loja Não Definida";
            lblHeaderStoreVal.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            lblHeaderStoreVal.ForeColor = BrandOrange;
            lblHeaderStoreVal.BackColor = BgSubtle;
            lblHeaderStoreVal.Location = new Point(470, 15);
            lblHeaderStoreVal.Size = new Size(164, 30);
            lblHeaderStoreVal.AutoSize = false;
            lblHeaderStoreVal.AutoEllipsis = true;
            lblHeaderStoreVal.TextAlign = ContentAlignment.MiddleCenter;
            // A 1-pixel pen draws one pixel right of and below the given rectangle, so the size is
            // reduced by 1 first. On this 164x30 label, that puts the outline exactly on pixels 0
            // to 163 and 0 to 29.
            lblHeaderStoreVal.Paint += (s, ev) => { using(Pen p = new Pen(BorderLight, 1)) ev.Graphics.DrawRectangle(p, 0, 0, lblHeaderStoreVal.Width - 1, lblHeaderStoreVal.Height - 1); };

            lblGlobalStatus = new Label();
            // Every start shows the amber waiting state, whatever the saved token or store is.
            // Only later code that rewrites lblGlobalStatus can move it to another state.
            lblGlobalStatus.Text = "● AGUARDANDO";
            lblGlobalStatus.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            lblGlobalStatus.ForeColor = AmberWarn;
            lblGlobalStatus.BackColor = BgSubtle;
            lblGlobalStatus.Location = new Point(640, 15);
            lblGlobalStatus.Size = new Size(152, 30);
            lblGlobalStatus.AutoSize = false;
            lblGlobalStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblGlobalStatus.Paint += (s, ev) => { using(Pen p = new Pen(BorderLight, 1)) ev.Graphics.DrawRectangle(p, 0, 0, lblGlobalStatus.Width - 1, lblGlobalStatus.Height - 1); };

            // The header row's right edge ends at the status badge, at x 640 + 152 = 792. Only
            // pnlOrange and pnlHeaderBorder are docked; the others keep the fixed points set
            // above.
            pnlHeaderTop.Controls.AddRange(new Control[] { picLogo, lblHeaderTitle, lblHeaderStrapline, btnThemeToggle, lblHeaderStoreVal, lblGlobalStatus, pnlOrange, pnlHeaderBorder });

            Panel pnlSummary = new Panel();
            pnlSummary.Dock = DockStyle.Bottom;
            pnlSummary.Height = 58;
            pnlSummary.BackColor = BgApp;
            // The padding has no effect on box1 to box4, because they are placed by Location
            // rather than docked.
            pnlSummary.Padding = new Padding(10, 6, 10, 6);

            // The four cards sit at x 10, 208, 410 and 608, with widths 190, 194, 190 and 186.
            // They end at 200, 402, 600 and 794, which leaves an 8-pixel gap between neighbours.
            // Each card has the same three rows at y 4, 17 and 32.
            Panel box1 = new Panel(); box1.Location = new Point(10, 6); box1.Size = new Size(190, 46); box1.BackColor = BgCard; box1.Paint += DrawInfoCardBorder;
            box1.Controls.Add(new Label { Text = "Gateway", Location = new Point(8, 4), Size = new Size(174, 13), AutoSize = false, Font = new Font("Segoe UI", 6.75f, FontStyle.Bold), ForeColor = BrandOrange });
            // The gateway value starts as fixed text and does not come from config.serverUrl. It
            // keeps this text until code elsewhere assigns lblSum1Val.
            lblSum1Val = new Label { Text = "gateway.calnomex.example", Location = new Point(8, 17), Size = new Size(174, 15), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkPrimary, AutoEllipsis = true };
            box1.Controls.Add(lblSum1Val);
            box1.Controls.Add(new Label { Text = "TLS 1.3 · Token DPAPI Ativo", Location = new Point(8, 32), Size = new Size(174, 12), AutoSize = false, Font = new Font("Segoe UI", 6.75f), ForeColor = InkMuted });

            Panel box2 = new Panel(); box2.Location = new Point(208, 6); box2.Size = new Size(194, 46); box2.BackColor = BgCard; box2.Paint += DrawInfoCardBorder;
            box2.Controls.Add(new Label { Text = "SQL Server do POS", Location = new Point(8, 4), Size = new Size(178, 13), AutoSize = false, Font = new Font("Segoe UI", 6.75f, FontStyle.Bold), ForeColor = BrandOrange });
            // A database name that is null or empty is shown as "(auto-deteção .xdl)". Any other
            // name is shown as it is stored.
            string dbShow = string.IsNullOrEmpty(config.sqlDatabase) ? "(auto-deteção .xdl)" : config.sqlDatabase;
            // Host, port and database are joined into one string, for example "localhost:1433 /
            // zsrest". The port is printed raw from config here, so it can differ from numSqlPort,
            // which replaces a port of 0 or less with 1433.
            lblSum2Val = new Label { Text = config.sqlServer + ":" + config.sqlPort + " / " + dbShow, Location = new Point(8, 17), Size = new Size(178, 15), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkPrimary, AutoEllipsis = true };
            box2.Controls.Add(lblSum2Val);
            box2.Controls.Add(new Label { Text = "Leitura Unidirecional (NOLOCK)", Location = new Point(8, 32), Size = new Size(178, 12), AutoSize = false, Font = new Font("Segoe UI", 6.75f), ForeColor = InkMuted });

            Panel box3 = new Panel(); box3.Location = new Point(410, 6); box3.Size = new Size(190, 46); box3.BackColor = BgCard; box3.Paint += DrawInfoCardBorder;
            box3.Controls.Add(new Label { Text = "Loja", Location = new Point(8, 4), Size = new Size(174, 13), AutoSize = false, Font = new Font("Segoe UI", 6.75f, FontStyle.Bold), ForeColor = BrandOrange });
            // A store id of 0 or less swaps the value for a required-field message instead of
            // printing "Loja #0".
            lblSum3Val = new Label { Text = config.storeId > 0 ? ("Loja #" + config.storeId) : "Nº Loja Obrigatório", Location = new Point(8, 17), Size = new Size(174, 15), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkPrimary, AutoEllipsis = true };
            box3.Controls.Add(lblSum3Val);
            // The sub-line only checks whether agentToken is non-empty. It does not compare the
            // token against the store id.
            lblSum3Sub = new Label { Text = !string.IsNullOrEmpty(state.agentToken) ? "Chave & ID Coincidentes" : "Indique Nº Loja + Chave", Location = new Point(8, 32), Size = new Size(174, 12), AutoSize = false, Font = new Font("Segoe UI", 6.75f), ForeColor = InkMuted, AutoEllipsis = true };
            box3.Controls.Add(lblSum3Sub);

            Panel box4 = new Panel(); box4.Location = new Point(608, 6); box4.Size = new Size(186, 46); box4.BackColor = BgCard; box4.Paint += DrawInfoCardBorder;
            box4.Controls.Add(new Label { Text = "Serviço e arranque", Location = new Point(8, 4), Size = new Size(170, 13), AutoSize = false, Font = new Font("Segoe UI", 6.75f, FontStyle.Bold), ForeColor = BrandOrange });
            // This text and its green colour are set regardless of config.autoStart, so the card
            // reads "AutoStart ON" even when the checkbox on the config page starts unchecked.
            lblSum4Val = new Label { Text = "Tempo Real · AutoStart ON", Location = new Point(8, 17), Size = new Size(170, 15), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = GreenOk, AutoEllipsis = true };
            box4.Controls.Add(lblSum4Val);
            lblSum4Sub = new Label { Text = "Ciclo " + config.pollIntervalSeconds + "s · Arranque Windows", Location = new Point(8, 32), Size = new Size(170, 12), AutoSize = false, Font = new Font("Segoe UI", 6.75f), ForeColor = InkMuted, AutoEllipsis = true };
            box4.Controls.Add(lblSum4Sub);

            pnlSummary.Controls.AddRange(new Control[] { box1, box2, box3, box4 });
            // Docking runs from the last control in the collection to the first. pnlHeaderTop
            // therefore takes the top 60 pixels, and pnlSummary takes the bottom 58 of pnlHeader's
            // 118.
            pnlHeader.Controls.AddRange(new Control[] { pnlSummary, pnlHeaderTop });

            tabControl = new TabControl();
            tabControl.Dock = DockStyle.Fill;
            // Padding on a TabControl is a Point and not a Padding value. It widens each tab
            // caption by 14 pixels horizontally and 5 pixels vertically around the text.
            tabControl.Padding = new Point(14, 5);
            tabControl.Font = new Font("Segoe UI", 8.75f, FontStyle.Regular);
            // The handler is attached before any pages are added, so adding pages and setting
            // SelectedTab later in InitUI can raise SelectedIndexChanged during construction.
            tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);

            // ---- ABA 1: LOGS ----
            tabLogs = new TabPage("Atividade & Telemetria");
            tabLogs.BackColor = BgApp;
            tabLogs.Padding = new Padding(8, 6, 8, 6);
            tabLogs.AutoScroll = false;

            // The toolbar buttons sit at x 0, 156, 312, 496 and 652, with 8-pixel gaps between
            // them. They are 148, 148, 176, 148 and 86 pixels wide, so the last one ends at x 738
            // inside the tab page.
            Panel pnlToolbar = new Panel();
            pnlToolbar.Dock = DockStyle.Top;
            pnlToolbar.Height = 36;
            pnlToolbar.BackColor = BgApp;

            // btnSyncNow is kept in a field, unlike the other toolbar buttons. The remaining four
            // are locals, reachable afterwards only through their Click handlers or by walking
            // pnlToolbar.Controls.
            btnSyncNow = new Button();
            btnSyncNow.Text = "Sincronizar Agora";
            btnSyncNow.Location = new Point(0, 3);
            btnSyncNow.Width = 148;
            btnSyncNow.Height = 28;
            btnSyncNow.BackColor = BrandOrange;
            btnSyncNow.ForeColor = Color.White;
            btnSyncNow.FlatStyle = FlatStyle.Flat;
            btnSyncNow.FlatAppearance.BorderSize = 0;
            btnSyncNow.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            btnSyncNow.Cursor = Cursors.Hand;
            btnSyncNow.Click += new System.EventHandler(this.btnSyncNow_Click);

            Button btnAutoDetect = new Button();
            btnAutoDetect.Text = "Auto-Detetar .XDL";
            btnAutoDetect.Location = new Point(156, 3);
            btnAutoDetect.Width = 148;
            btnAutoDetect.Height = 28;
            btnAutoDetect.BackColor = BgCard;
            btnAutoDetect.ForeColor = InkSecondary;
            btnAutoDetect.FlatStyle = FlatStyle.Flat;
            btnAutoDetect.FlatAppearance.BorderColor = BorderLight;
            btnAutoDetect.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            btnAutoDetect.Cursor = Cursors.Hand;
            btnAutoDetect.Click += new System.EventHandler(this.btnAutoDetect_Click);

            // This toolbar button and btnEnableAutoStart2 on the config page are wired to two
            // different handlers, btnEnableAutoStart_Click and btnEnableAutoStart2_Click.
            Button btnEnableAutoStart = new Button();
            btnEnableAutoStart.Text = "Ativar Serviço & Arranque";
            btnEnableAutoStart.Location = new Point(312, 3);
            btnEnableAutoStart.Width = 176;
            btnEnableAutoStart.Height = 28;
            btnEnableAutoStart.BackColor = BgCard;
            btnEnableAutoStart.ForeColor = InkSecondary;
            btnEnableAutoStart.FlatStyle = FlatStyle.Flat;
            btnEnableAutoStart.FlatAppearance.BorderColor = BorderLight;
            btnEnableAutoStart.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            btnEnableAutoStart.Cursor = Cursors.Hand;
            btnEnableAutoStart.Click += new System.EventHandler(this.btnEnableAutoStart_Click);

            // The toolbar copy button and btnExportLogsInfo on the status page also use separate
            // handlers, btnExportLogs_Click and btnExportLogsInfo_Click.
            Button btnExportLogs = new Button();
            btnExportLogs.Text = "Copiar Diagnóstico";
            btnExportLogs.Location = new Point(496, 3);
            btnExportLogs.Width = 148;
            btnExportLogs.Height = 28;
            btnExportLogs.BackColor = BgCard;
            btnExportLogs.ForeColor = InkSecondary;
            btnExportLogs.FlatStyle = FlatStyle.Flat;
            btnExportLogs.FlatAppearance.BorderColor = BorderLight;
            btnExportLogs.Font = new Font("Segoe UI", 8.25f);
            btnExportLogs.Cursor = Cursors.Hand;
            btnExportLogs.Click += new System.EventHandler(this.btnExportLogs_Click);

            Button btnClearLogs = new Button();
            btnClearLogs.Text = "Limpar";
            btnClearLogs.Location = new Point(652, 3);
            btnClearLogs.Width = 86;
            btnClearLogs.Height = 28;
            btnClearLogs.BackColor = BgCard;
            btnClearLogs.ForeColor = InkMuted;
            btnClearLogs.FlatStyle = FlatStyle.Flat;
            btnClearLogs.FlatAppearance.BorderColor = BorderLight;
            btnClearLogs.Font = new Font("Segoe UI", 8.25f);
            btnClearLogs.Cursor = Cursors.Hand;
            btnClearLogs.Click += new System.EventHandler(this.btnClearLogs_Click);

            pnlToolbar.Controls.AddRange(new Control[] { btnSyncNow, btnAutoDetect, btnEnableAutoStart, btnExportLogs, btnClearLogs });

            pnlOnboarding = new Panel();
            pnlOnboarding.Dock = DockStyle.Top;
            pnlOnboarding.Height = 92;
            pnlOnboarding.BackColor = BgCard;
            pnlOnboarding.Padding = new Padding(14, 10, 14, 10);
            // The onboarding banner shows when either the token is missing or the store id is 0 or
            // less. A saved token with storeId 0 still shows it, and so does storeId 12 with no
            // token. It hides only when both are present.
            pnlOnboarding.Visible = string.IsNullOrEmpty(state.agentToken) || config.storeId <= 0;
            pnlOnboarding.Paint += DrawRoundedBorder;

            Label lblOnboardWelcome = new Label();
            lblOnboardWelcome.Text = "Bem-vindo ao CalnoMex · Ligue a sua casa em segundos";
            lblOnboardWelcome.Location = new Point(14, 10);
            lblOnboardWelcome.Size = new Size(410, 20);
            lblOnboardWelcome.AutoSize = false;
            lblOnboardWelcome.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblOnboardWelcome.ForeColor = InkPrimary;

            Label lblOnboardHelp = new Label();
            lblOnboardHelp.Text = "Vá a Configurações → Criar Loja no Cockpit, copie o código, cole abaixo e siga (Loja e NIF automáticos).";
            lblOnboardHelp.Location = new Point(14, 30);
            lblOnboardHelp.Size = new Size(750, 16);
            lblOnboardHelp.AutoSize = false;
            lblOnboardHelp.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
            lblOnboardHelp.ForeColor = InkSecondary;

            lblOnboardStatus = new Label();
            // A non-empty sqlDatabase gives the green "POS Detetado" text with the name, for
            // example "● POS Detetado (zsrest)". Otherwise it shows the orange detecting message.
            // The text and colour test the same condition.
            lblOnboardStatus.Text = !string.IsNullOrEmpty(config.sqlDatabase) ? ("● POS Detetado (" + config.sqlDatabase + ")") : "● A detetar POS local...";
            lblOnboardStatus.Location = new Point(430, 11);
            lblOnboardStatus.Size = new Size(338, 18);
            lblOnboardStatus.AutoSize = false;
            lblOnboardStatus.TextAlign = ContentAlignment.MiddleRight;
            lblOnboardStatus.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            lblOnboardStatus.ForeColor = !string.IsNullOrEmpty(config.sqlDatabase) ? GreenOk : BrandOrange;
            lblOnboardStatus.AutoEllipsis = true;

            // This control is hidden, sized 10x10 and never added to pnlOnboarding. It only
            // carries the store id. The value is clamped to 0 or more, but an id above 999999 is
            // not clamped, and NumericUpDown rejects any Value outside Minimum..Maximum with
            // ArgumentOutOfRangeException.
            numOnboardStoreId = new NumericUpDown();
            numOnboardStoreId.Location = new Point(0, 0);
            numOnboardStoreId.Width = 10;
            numOnboardStoreId.Height = 10;
            numOnboardStoreId.Minimum = 0;
            numOnboardStoreId.Maximum = 999999;
            numOnboardStoreId.Value = Math.Max(0, config.storeId);
            numOnboardStoreId.Visible = false;

            Label lblOnboardLbl = new Label();
            lblOnboardLbl.Text = "Código de Ativação:";
            lblOnboardLbl.Location = new Point(14, 56);
            lblOnboardLbl.Size = new Size(124, 20);
            lblOnboardLbl.AutoSize = false;
            lblOnboardLbl.Font = new Font("Segoe UI", 8.75f, FontStyle.Bold);
            lblOnboardLbl.ForeColor = InkPrimary;
            
            txtOnboardKey = new TextBox();
            txtOnboardKey.Location = new Point(140, 52);
            txtOnboardKey.Width = 310;
            txtOnboardKey.Height = 28;
            txtOnboardKey.BackColor = BgSubtle;
            txtOnboardKey.ForeColor = InkPrimary;
            txtOnboardKey.BorderStyle = BorderStyle.FixedSingle;
            // Upper casing converts what the user types or pastes into the box to capitals.
            txtOnboardKey.CharacterCasing = CharacterCasing.Upper;
            txtOnboardKey.Font = new Font("Consolas", 10.5f, FontStyle.Bold);
            txtOnboardKey.Text = config.activationKey;
            // The TextChanged handler is attached after Text is loaded from config. Loading the
            // saved key therefore does not raise txtOnboardKey_TextChanged during construction.
            txtOnboardKey.TextChanged += new System.EventHandler(this.txtOnboardKey_TextChanged);

            Button btnOnboardPaste = new Button();
            btnOnboardPaste.Text = "Colar Código";
            btnOnboardPaste.Location = new Point(458, 51);
            btnOnboardPaste.Width = 96;
            btnOnboardPaste.Height = 29;
            btnOnboardPaste.BackColor = BgSubtle;
            btnOnboardPaste.ForeColor = InkPrimary;
            btnOnboardPaste.FlatStyle = FlatStyle.Flat;
            btnOnboardPaste.FlatAppearance.BorderColor = BorderLight;
            btnOnboardPaste.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            btnOnboardPaste.Cursor = Cursors.Hand;
            btnOnboardPaste.Click += new System.EventHandler(this.btnOnboardPaste_Click);

            // Like numOnboardStoreId, this button is hidden, 10x10 and left out of the onboarding
            // AddRange, so it has no place in the visible layout.
            btnOnboardXdl = new Button();
            btnOnboardXdl.Text = ".xdl";
            btnOnboardXdl.Location = new Point(0, 0);
            btnOnboardXdl.Width = 10;
            btnOnboardXdl.Height = 10;
            btnOnboardXdl.Visible = false;

            btnOnboardStart = new Button();
            btnOnboardStart.Text = "Ativar Loja & Siga →";
            btnOnboardStart.Location = new Point(562, 51);
            btnOnboardStart.Width = 206;
            btnOnboardStart.Height = 29;
            btnOnboardStart.BackColor = BrandOrange;
            btnOnboardStart.ForeColor = Color.White;
            btnOnboardStart.FlatStyle = FlatStyle.Flat;
            btnOnboardStart.FlatAppearance.BorderSize = 0;
            btnOnboardStart.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnOnboardStart.Cursor = Cursors.Hand;
            btnOnboardStart.Click += new System.EventHandler(this.btnOnboardStart_Click);

            // Within the banner, the code field (x 140 to 450), the paste button (458 to 554) and
            // the start button (562 to 768) line up on y 51 to 52. The banner's 92-pixel height
            // leaves room below them for its 10-pixel padding.
            pnlOnboarding.Controls.AddRange(new Control[] { lblOnboardWelcome, lblOnboardHelp, lblOnboardStatus, lblOnboardLbl, txtOnboardKey, btnOnboardPaste, btnOnboardStart });

            Panel pnlLogsInner = new Panel();
            pnlLogsInner.Dock = DockStyle.Fill;
            pnlLogsInner.BackColor = BgCard;
            pnlLogsInner.Padding = new Padding(8);
            // The inner panel fills the page and has 8 pixels of padding. The RichTextBox docked
            // inside it is inset by 8 pixels, so the card border drawn by DrawInfoCardBorder stays
            // visible around the log.
            pnlLogsInner.Paint += DrawInfoCardBorder;

            rtbLogs = new RichTextBox();
            rtbLogs.Dock = DockStyle.Fill;
            rtbLogs.ReadOnly = true;
            rtbLogs.BackColor = BgCard;
            rtbLogs.ForeColor = InkPrimary;
            rtbLogs.Font = new Font("Consolas", 8.75f);
            rtbLogs.BorderStyle = BorderStyle.None;
            // With WordWrap off, long log lines scroll horizontally instead of wrapping, which
            // keeps one entry per visual line in the fixed-width Consolas font.
            rtbLogs.WordWrap = false;

            pnlLogsInner.Controls.Add(rtbLogs);
            // The order sets the stacking, because the last control added docks first.
            // pnlOnboarding takes the top of the page, pnlToolbar sits below it, and pnlLogsInner
            // fills what is left. When the banner is hidden, the toolbar moves up to the top.
            tabLogs.Controls.Add(pnlLogsInner);
            tabLogs.Controls.Add(pnlToolbar);
            tabLogs.Controls.Add(pnlOnboarding);

            // ---- ABA 2: ESTADO DETALHADO ----
            tabInfo = new TabPage("Estado & Tabelas POS");
            tabInfo.BackColor = BgApp;
            tabInfo.Padding = new Padding(8);
            tabInfo.AutoScroll = false;

            // The status page is a 2x2 grid of 382x152 cards at (8,8), (398,8), (8,168) and
            // (398,168). Each has a heading at y 8 and rows every 22 pixels from y 32 to 120, with
            // names at x 12 and values at x 112.
            Panel pnlInfoBox1 = new Panel();
            pnlInfoBox1.Location = new Point(8, 8);
            pnlInfoBox1.Size = new Size(382, 152);
            pnlInfoBox1.BackColor = BgCard;
            pnlInfoBox1.Paint += DrawInfoCardBorder;
            pnlInfoBox1.Controls.Add(new Label { Text = "GATEWAY CLOUD & IDENTIFICAÇÃO DA LOJA", Location = new Point(12, 8), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = BrandOrange });
            pnlInfoBox1.Controls.Add(new Label { Text = "Loja / ID:", Location = new Point(12, 32), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoStoreVal = new Label { Location = new Point(112, 32), Size = new Size(258, 16), AutoSize = false, ForeColor = InkPrimary, Font = new Font("Segoe UI", 8f, FontStyle.Bold), AutoEllipsis = true };
            pnlInfoBox1.Controls.Add(lblInfoStoreVal);
            pnlInfoBox1.Controls.Add(new Label { Text = "Endpoint:", Location = new Point(12, 54), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoCloudVal = new Label { Location = new Point(112, 54), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true };
            pnlInfoBox1.Controls.Add(lblInfoCloudVal);
            pnlInfoBox1.Controls.Add(new Label { Text = "Token Sync:", Location = new Point(12, 76), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoStatusVal = new Label { Location = new Point(112, 76), Size = new Size(258, 16), AutoSize = false, ForeColor = GreenOk, Font = new Font("Segoe UI", 8f, FontStyle.Bold), AutoEllipsis = true };
            pnlInfoBox1.Controls.Add(lblInfoStatusVal);
            pnlInfoBox1.Controls.Add(new Label { Text = "Operação:", Location = new Point(12, 98), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoModeVal = new Label { Location = new Point(112, 98), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true };
            pnlInfoBox1.Controls.Add(lblInfoModeVal);
            pnlInfoBox1.Controls.Add(new Label { Text = "Segurança:", Location = new Point(12, 120), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            pnlInfoBox1.Controls.Add(new Label { Text = "Assinado Authenticode SHA-256 · DPAPI + TLS 1.3", Location = new Point(112, 120), Size = new Size(258, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f), AutoEllipsis = true });

            Panel pnlInfoBox2 = new Panel();
            pnlInfoBox2.Location = new Point(398, 8);
            pnlInfoBox2.Size = new Size(382, 152);
            pnlInfoBox2.BackColor = BgCard;
            pnlInfoBox2.Paint += DrawInfoCardBorder;
            pnlInfoBox2.Controls.Add(new Label { Text = "BASE DE DADOS POS (SQL SERVER & .XDL)", Location = new Point(12, 8), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = BrandOrange });
            pnlInfoBox2.Controls.Add(new Label { Text = "Servidor SQL:", Location = new Point(12, 32), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoSqlHostVal = new Label { Location = new Point(112, 32), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true };
            pnlInfoBox2.Controls.Add(lblInfoSqlHostVal);
            pnlInfoBox2.Controls.Add(new Label { Text = "Base Dados:", Location = new Point(12, 54), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoSqlDbVal = new Label { Location = new Point(112, 54), Size = new Size(258, 16), AutoSize = false, ForeColor = InkPrimary, Font = new Font("Segoe UI", 8f, FontStyle.Bold), AutoEllipsis = true };
            pnlInfoBox2.Controls.Add(lblInfoSqlDbVal);
            pnlInfoBox2.Controls.Add(new Label { Text = "Utilizador:", Location = new Point(12, 76), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoSqlUserVal = new Label { Location = new Point(112, 76), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true };
            pnlInfoBox2.Controls.Add(lblInfoSqlUserVal);
            pnlInfoBox2.Controls.Add(new Label { Text = "Origem .XDL:", Location = new Point(12, 98), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            // The .xdl source row starts as fixed green text and is not derived from config. It
            // stays that way until other code sets lblInfoXdlPathVal.
            lblInfoXdlPathVal = new Label { Text = "Auto-Deteção ZSRest.xdl Ativa", Location = new Point(112, 98), Size = new Size(258, 16), AutoSize = false, ForeColor = GreenOk, Font = new Font("Segoe UI", 8f, FontStyle.Bold), AutoEllipsis = true };
            pnlInfoBox2.Controls.Add(lblInfoXdlPathVal);
            pnlInfoBox2.Controls.Add(new Label { Text = "Modo Leitura:", Location = new Point(12, 120), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            pnlInfoBox2.Controls.Add(new Label { Text = "Read-Only WITH (NOLOCK) · Zero Impacto POS", Location = new Point(112, 120), Size = new Size(258, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f), AutoEllipsis = true });

            Panel pnlInfoBox3 = new Panel();
            pnlInfoBox3.Location = new Point(8, 168);
            pnlInfoBox3.Size = new Size(382, 152);
            pnlInfoBox3.BackColor = BgCard;
            pnlInfoBox3.Paint += DrawInfoCardBorder;
            pnlInfoBox3.Controls.Add(new Label { Text = "MARCAS DE ÁGUA DAS TABELAS POS", Location = new Point(12, 8), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = BrandOrange });
            pnlInfoBox3.Controls.Add(new Label { Text = "Documentos:", Location = new Point(12, 32), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoDocsVal = new Label { Location = new Point(112, 32), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true };
            pnlInfoBox3.Controls.Add(lblInfoDocsVal);
            pnlInfoBox3.Controls.Add(new Label { Text = "Pedidos KDS:", Location = new Point(12, 54), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoPedidosVal = new Label { Location = new Point(112, 54), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true };
            pnlInfoBox3.Controls.Add(lblInfoPedidosVal);
            pnlInfoBox3.Controls.Add(new Label { Text = "Fechos Caixa:", Location = new Point(12, 76), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoCaixaVal = new Label { Location = new Point(112, 76), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true };
            pnlInfoBox3.Controls.Add(lblInfoCaixaVal);
            pnlInfoBox3.Controls.Add(new Label { Text = "Assiduidade:", Location = new Point(12, 98), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            lblInfoPontoVal = new Label { Location = new Point(112, 98), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true };
            pnlInfoBox3.Controls.Add(lblInfoPontoVal);
            pnlInfoBox3.Controls.Add(new Label { Text = "Catálogo POS:", Location = new Point(12, 120), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            pnlInfoBox3.Controls.Add(new Label { Text = "Produtos, Famílias, Opções, Complementos & Fichas", Location = new Point(112, 120), Size = new Size(258, 16), AutoSize = false, ForeColor = GreenOk, Font = new Font("Segoe UI", 7.75f, FontStyle.Bold), AutoEllipsis = true });

            Panel pnlInfoBox4 = new Panel();
            pnlInfoBox4.Location = new Point(398, 168);
            pnlInfoBox4.Size = new Size(382, 152);
            pnlInfoBox4.BackColor = BgCard;
            pnlInfoBox4.Paint += DrawInfoCardBorder;
            pnlInfoBox4.Controls.Add(new Label { Text = "MANUTENÇÃO RÁPIDA, ARRANQUE & SERVIÇO", Location = new Point(12, 8), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = BrandOrange });
            pnlInfoBox4.Controls.Add(new Label { Text = "Release:", Location = new Point(12, 32), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            pnlInfoBox4.Controls.Add(new Label { Text = "CALNOMEX Cockpit Sync v2.6.0 (Assinado)", Location = new Point(112, 32), Size = new Size(258, 16), AutoSize = false, ForeColor = InkPrimary, Font = new Font("Segoe UI", 8f, FontStyle.Bold), AutoEllipsis = true });
            pnlInfoBox4.Controls.Add(new Label { Text = "Arranque:", Location = new Point(12, 54), Size = new Size(96, 16), AutoSize = false, ForeColor = InkMuted, Font = new Font("Segoe UI", 8f) });
            pnlInfoBox4.Controls.Add(new Label { Text = "Registo Run + Startup + Tarefa Watchdog", Location = new Point(112, 54), Size = new Size(258, 16), AutoSize = false, ForeColor = InkSecondary, Font = new Font("Segoe UI", 8f), AutoEllipsis = true });

            // The two buttons in this card take the rows at y 82 and 114, below the two text rows.
            // That is the same vertical space the other cards use for their last three label rows.
            Button btnResync = new Button();
            btnResync.Text = "Repor Marcas de Água & Ressincronizar";
            btnResync.Location = new Point(12, 82);
            btnResync.Width = 358;
            btnResync.Height = 27;
            // The reset button uses fixed RGB tints instead of palette members, so its fill and
            // border keep the same light red in both themes. Only its text uses RedErr.
            btnResync.BackColor = Color.FromArgb(254, 242, 242);
            btnResync.ForeColor = RedErr;
            btnResync.FlatStyle = FlatStyle.Flat;
            btnResync.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
            btnResync.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnResync.Cursor = Cursors.Hand;
            btnResync.Click += new System.EventHandler(this.btnResync_Click);
            pnlInfoBox4.Controls.Add(btnResync);

            Button btnExportLogsInfo = new Button();
            btnExportLogsInfo.Text = "Copiar Relatório de Diagnóstico";
            btnExportLogsInfo.Location = new Point(12, 114);
            btnExportLogsInfo.Width = 358;
            btnExportLogsInfo.Height = 27;
            btnExportLogsInfo.BackColor = BgSubtle;
            btnExportLogsInfo.ForeColor = InkSecondary;
            btnExportLogsInfo.FlatStyle = FlatStyle.Flat;
            btnExportLogsInfo.FlatAppearance.BorderColor = BorderLight;
            btnExportLogsInfo.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnExportLogsInfo.Cursor = Cursors.Hand;
            btnExportLogsInfo.Click += new System.EventHandler(this.btnExportLogsInfo_Click);
            pnlInfoBox4.Controls.Add(btnExportLogsInfo);

            tabInfo.Controls.AddRange(new Control[] { pnlInfoBox1, pnlInfoBox2, pnlInfoBox3, pnlInfoBox4 });

            // ---- ABA 3: CONFIGURAÇÃO ----
            tabConfig = new TabPage("Configuração (Loja, SQL & Sistema)");
            tabConfig.BackColor = BgApp;
            tabConfig.Padding = new Padding(8);
            tabConfig.AutoScroll = false;

            Panel pnlCfgBox1 = new Panel();
            pnlCfgBox1.Location = new Point(8, 8);
            pnlCfgBox1.Size = new Size(382, 312);
            pnlCfgBox1.BackColor = BgCard;
            pnlCfgBox1.Paint += DrawInfoCardBorder;
            pnlCfgBox1.Controls.Add(new Label { Text = "LOJA, CHAVE DE ATIVAÇÃO & ARRANQUE", Location = new Point(12, 8), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = BrandOrange });

            pnlCfgBox1.Controls.Add(new Label { Text = "Gateway Cloud URL:", Location = new Point(12, 30), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkSecondary });
            txtServerUrl = new TextBox();
            txtServerUrl.Text = config.serverUrl;
            txtServerUrl.Location = new Point(12, 48);
            txtServerUrl.Width = 358;
            txtServerUrl.BackColor = BgSubtle;
            txtServerUrl.ForeColor = InkPrimary;
            txtServerUrl.BorderStyle = BorderStyle.FixedSingle;
            txtServerUrl.Font = new Font("Segoe UI", 8.5f);
            pnlCfgBox1.Controls.Add(txtServerUrl);

            pnlCfgBox1.Controls.Add(new Label { Text = "Código de Ativação da Loja (Nº Loja e NIF automáticos):", Location = new Point(12, 78), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkPrimary });
            // Like numOnboardStoreId, this box is hidden and not added to pnlCfgBox1. Its Value is
            // clamped only from below, so it needs config.storeId at or below 999999.
            numStoreId = new NumericUpDown();
            numStoreId.Minimum = 0;
            numStoreId.Maximum = 999999;
            numStoreId.Value = Math.Max(0, config.storeId);
            numStoreId.Location = new Point(12, 96);
            numStoreId.Width = 10;
            numStoreId.Visible = false;

            txtActivationKey = new TextBox();
            txtActivationKey.Text = config.activationKey;
            // The activation key box takes the same point (12,96) as the hidden numStoreId, so it
            // occupies the row that the store-id box would use.
            txtActivationKey.Location = new Point(12, 96);
            txtActivationKey.Width = 358;
            txtActivationKey.CharacterCasing = CharacterCasing.Upper;
            txtActivationKey.BackColor = BgSubtle;
            txtActivationKey.ForeColor = InkPrimary;
            txtActivationKey.BorderStyle = BorderStyle.FixedSingle;
            txtActivationKey.Font = new Font("Consolas", 9.5f, FontStyle.Bold);
            // As with txtOnboardKey, the handler is attached after Text is loaded. Restoring
            // config.activationKey does not raise txtActivationKey_TextChanged.
            txtActivationKey.TextChanged += new System.EventHandler(this.txtActivationKey_TextChanged);
            pnlCfgBox1.Controls.Add(txtActivationKey);

            Button btnApplyToken = new Button();
            btnApplyToken.Text = "Ativar Código & Iniciar Sincronização →";
            btnApplyToken.Location = new Point(12, 128);
            btnApplyToken.Width = 358;
            btnApplyToken.Height = 28;
            btnApplyToken.BackColor = BrandOrange;
            btnApplyToken.ForeColor = Color.White;
            btnApplyToken.FlatStyle = FlatStyle.Flat;
            btnApplyToken.FlatAppearance.BorderSize = 0;
            btnApplyToken.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnApplyToken.Cursor = Cursors.Hand;
            // This button's caption speaks of activating, but its Click goes to
            // btnSaveApply_Click, which is a different handler from btnOnboardStart_Click on the
            // onboarding banner.
            btnApplyToken.Click += new System.EventHandler(this.btnSaveApply_Click);
            pnlCfgBox1.Controls.Add(btnApplyToken);

            lblTokenStatus = new Label();
            // The text and colour both depend only on whether agentToken is empty. The amber
            // waiting message shows with no token, and the green active message shows once any
            // token is present.
            lblTokenStatus.Text = string.IsNullOrEmpty(state.agentToken) ? "Estado: A aguardar Código de Ativação." : "✓ Loja ativa e sincronização automática ligada.";
            lblTokenStatus.ForeColor = string.IsNullOrEmpty(state.agentToken) ? AmberWarn : GreenOk;
            lblTokenStatus.Location = new Point(12, 160);
            lblTokenStatus.Size = new Size(358, 16);
            lblTokenStatus.AutoSize = false;
            lblTokenStatus.Font = new Font("Segoe UI", 7.75f, FontStyle.Bold);
            lblTokenStatus.AutoEllipsis = true;
            pnlCfgBox1.Controls.Add(lblTokenStatus);

            // The three checkboxes stack at y 182, 204 and 226, 22 pixels apart. Each one's
            // Checked state is loaded directly from its matching config flag.
            chkAutoStart = new CheckBox();
            chkAutoStart.Text = "Arrancar automaticamente com o Windows (Run + Startup)";
            chkAutoStart.Checked = config.autoStart;
            chkAutoStart.Location = new Point(12, 182);
            chkAutoStart.Size = new Size(358, 20);
            chkAutoStart.AutoSize = false;
            chkAutoStart.ForeColor = InkSecondary;
            chkAutoStart.Font = new Font("Segoe UI", 8f);
            
            chkMinimizeToTray = new CheckBox();
            chkMinimizeToTray.Text = "Minimizar para o relógio (System Tray) ao fechar";
            chkMinimizeToTray.Checked = config.minimizeToTray;
            chkMinimizeToTray.Location = new Point(12, 204);
            chkMinimizeToTray.Size = new Size(358, 20);
            chkMinimizeToTray.AutoSize = false;
            chkMinimizeToTray.ForeColor = InkSecondary;
            chkMinimizeToTray.Font = new Font("Segoe UI", 8f);
            
            chkStartMinimized = new CheckBox();
            chkStartMinimized.Text = "Iniciar minimizado no arranque do sistema";
            chkStartMinimized.Checked = config.startMinimized;
            chkStartMinimized.Location = new Point(12, 226);
            chkStartMinimized.Size = new Size(358, 20);
            chkStartMinimized.AutoSize = false;
            chkStartMinimized.ForeColor = InkSecondary;
            chkStartMinimized.Font = new Font("Segoe UI", 8f);

            pnlCfgBox1.Controls.AddRange(new Control[] { chkAutoStart, chkMinimizeToTray, chkStartMinimized });

            pnlCfgBox1.Controls.Add(new Label { Text = "Ciclo (s):", Location = new Point(12, 263), Size = new Size(58, 18), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkSecondary });
            numInterval = new NumericUpDown();
            // The range is 10 s to 3600 s (one hour), set before Value for the same range check.
            // Math.Max lifts a stored 0 or 5 to 10 and Math.Min lowers a stored cycle above 3600. The box
            // can then show a different cycle from lblSum4Sub, which prints the raw config value.
            numInterval.Minimum = 10;
            numInterval.Maximum = 3600;
            numInterval.Value = Math.Min(3600, Math.Max(10, config.pollIntervalSeconds));
            numInterval.Location = new Point(72, 260);
            numInterval.Width = 64;
            numInterval.BackColor = BgSubtle;
            numInterval.ForeColor = InkPrimary;
            numInterval.BorderStyle = BorderStyle.FixedSingle;
            numInterval.Font = new Font("Segoe UI", 8.5f);

            // This button shares row y 258 to 286 with the interval box. It spans x 146 to 370,
            // after the 64-pixel interval box at x 72.
            Button btnEnableAutoStart2 = new Button();
            btnEnableAutoStart2.Text = "Instalar Serviço & Arranque";
            btnEnableAutoStart2.Location = new Point(146, 258);
            btnEnableAutoStart2.Width = 224;
            btnEnableAutoStart2.Height = 28;
            btnEnableAutoStart2.BackColor = BgSubtle;
            btnEnableAutoStart2.ForeColor = InkSecondary;
            btnEnableAutoStart2.FlatStyle = FlatStyle.Flat;
            btnEnableAutoStart2.FlatAppearance.BorderColor = BorderLight;
            btnEnableAutoStart2.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnEnableAutoStart2.Cursor = Cursors.Hand;
            btnEnableAutoStart2.Click += new System.EventHandler(this.btnEnableAutoStart2_Click);
            pnlCfgBox1.Controls.AddRange(new Control[] { numInterval, btnEnableAutoStart2 });


            Panel pnlCfgBox2 = new Panel();
            pnlCfgBox2.Location = new Point(398, 8);
            pnlCfgBox2.Size = new Size(382, 312);
            pnlCfgBox2.BackColor = BgCard;
            pnlCfgBox2.Paint += DrawInfoCardBorder;
            pnlCfgBox2.Controls.Add(new Label { Text = "MOTOR SQL SERVER & DETEÇÃO .XDL", Location = new Point(12, 8), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = BrandOrange });

            // This sub-panel groups the three .xdl and SQL action buttons at x 8, 152 and 280 on
            // one row, with the file label below at y 37. It is drawn with the same card border
            // paint as the outer cards.
            pnlZoneSoftBox = new Panel();
            pnlZoneSoftBox.Location = new Point(12, 30);
            pnlZoneSoftBox.Size = new Size(358, 60);
            pnlZoneSoftBox.BackColor = BgSubtle;
            pnlZoneSoftBox.Paint += DrawInfoCardBorder;

            btnDetectZoneSoft = new Button();
            btnDetectZoneSoft.Text = "Auto-Detetar .XDL";
            btnDetectZoneSoft.Location = new Point(8, 7);
            btnDetectZoneSoft.Width = 138;
            btnDetectZoneSoft.Height = 25;
            btnDetectZoneSoft.BackColor = BgCard;
            btnDetectZoneSoft.ForeColor = InkSecondary;
            btnDetectZoneSoft.FlatStyle = FlatStyle.Flat;
            btnDetectZoneSoft.FlatAppearance.BorderColor = BorderLight;
            btnDetectZoneSoft.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnDetectZoneSoft.Cursor = Cursors.Hand;
            btnDetectZoneSoft.Click += new System.EventHandler(this.btnDetectZoneSoft_Click);

            btnBrowseXdl = new Button();
            btnBrowseXdl.Text = "Procurar .XDL...";
            btnBrowseXdl.Location = new Point(152, 7);
            btnBrowseXdl.Width = 122;
            btnBrowseXdl.Height = 25;
            btnBrowseXdl.BackColor = BgCard;
            btnBrowseXdl.ForeColor = InkSecondary;
            btnBrowseXdl.FlatStyle = FlatStyle.Flat;
            btnBrowseXdl.FlatAppearance.BorderColor = BorderLight;
            btnBrowseXdl.Font = new Font("Segoe UI", 8f);
            btnBrowseXdl.Cursor = Cursors.Hand;
            btnBrowseXdl.Click += new System.EventHandler(this.btnBrowseXdl_Click);

            btnUnlockSql = new Button();
            btnUnlockSql.Text = "Editar SQL";
            btnUnlockSql.Location = new Point(280, 7);
            btnUnlockSql.Width = 70;
            btnUnlockSql.Height = 25;
            // The unlock button uses fixed amber RGB fills like btnResync's red ones, so they do
            // not follow the palette.
            btnUnlockSql.BackColor = Color.FromArgb(254, 243, 199);
            btnUnlockSql.ForeColor = AmberWarn;
            btnUnlockSql.FlatStyle = FlatStyle.Flat;
            btnUnlockSql.FlatAppearance.BorderColor = Color.FromArgb(253, 230, 138);
            btnUnlockSql.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            btnUnlockSql.Cursor = Cursors.Hand;
            btnUnlockSql.Click += new System.EventHandler(this.btnUnlockSql_Click);

            lblZoneSoftFile = new Label();
            // With no database, the label says automatic detection is active. Otherwise it shows
            // the name and server, for example "BD ativa: zsrest (localhost)", and the colour
            // switches from muted to green on the same test.
            lblZoneSoftFile.Text = string.IsNullOrEmpty(config.sqlDatabase) ? "Ficheiro .xdl: (deteção automática ativa)" : ("BD ativa: " + config.sqlDatabase + " (" + config.sqlServer + ")");
            lblZoneSoftFile.Location = new Point(8, 37);
            lblZoneSoftFile.Size = new Size(342, 16);
            lblZoneSoftFile.AutoSize = false;
            lblZoneSoftFile.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            lblZoneSoftFile.ForeColor = !string.IsNullOrEmpty(config.sqlDatabase) ? GreenOk : InkMuted;
            lblZoneSoftFile.AutoEllipsis = true;

            pnlZoneSoftBox.Controls.AddRange(new Control[] { btnDetectZoneSoft, btnBrowseXdl, btnUnlockSql, lblZoneSoftFile });
            pnlCfgBox2.Controls.Add(pnlZoneSoftBox);

            pnlCfgBox2.Controls.Add(new Label { Text = "Servidor / Instância SQL:", Location = new Point(12, 98), Size = new Size(248, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkSecondary });
            pnlCfgBox2.Controls.Add(new Label { Text = "Porta:", Location = new Point(268, 98), Size = new Size(98, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkSecondary });

            txtSqlServer = new TextBox();
            txtSqlServer.Text = config.sqlServer;
            txtSqlServer.Location = new Point(12, 116);
            txtSqlServer.Width = 248;
            txtSqlServer.BackColor = BgSubtle;
            txtSqlServer.ForeColor = InkPrimary;
            txtSqlServer.BorderStyle = BorderStyle.FixedSingle;
            txtSqlServer.Font = new Font("Segoe UI", 8.75f);

            numSqlPort = new NumericUpDown();
            numSqlPort.Minimum = 1;
            numSqlPort.Maximum = 65535;
            // A stored port of 0 or less falls back to 1433, the default SQL Server port, which
            // keeps Value inside the 1 to 65535 range. A stored port above 65535 is not clamped
            // and would make the Value setter throw.
            numSqlPort.Value = config.sqlPort > 0 ? config.sqlPort : 1433;
            numSqlPort.Location = new Point(268, 116);
            numSqlPort.Width = 102;
            numSqlPort.BackColor = BgSubtle;
            numSqlPort.ForeColor = InkPrimary;
            numSqlPort.BorderStyle = BorderStyle.FixedSingle;
            numSqlPort.Font = new Font("Segoe UI", 8.75f);
            pnlCfgBox2.Controls.AddRange(new Control[] { txtSqlServer, numSqlPort });

            pnlCfgBox2.Controls.Add(new Label { Text = "Nome da Base de Dados POS (ex: zsrest):", Location = new Point(12, 148), Size = new Size(358, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkSecondary });
            txtSqlDatabase = new TextBox();
            txtSqlDatabase.Text = config.sqlDatabase;
            txtSqlDatabase.Location = new Point(12, 166);
            txtSqlDatabase.Width = 358;
            txtSqlDatabase.BackColor = BgSubtle;
            txtSqlDatabase.ForeColor = InkPrimary;
            txtSqlDatabase.BorderStyle = BorderStyle.FixedSingle;
            txtSqlDatabase.Font = new Font("Segoe UI", 8.75f, FontStyle.Bold);
            pnlCfgBox2.Controls.Add(txtSqlDatabase);

            pnlCfgBox2.Controls.Add(new Label { Text = "Utilizador SQL:", Location = new Point(12, 198), Size = new Size(172, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkSecondary });
            pnlCfgBox2.Controls.Add(new Label { Text = "Password SQL:", Location = new Point(194, 198), Size = new Size(172, 16), AutoSize = false, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = InkSecondary });

            txtSqlUser = new TextBox();
            txtSqlUser.Text = config.sqlUser;
            txtSqlUser.Location = new Point(12, 216);
            txtSqlUser.Width = 174;
            txtSqlUser.BackColor = BgSubtle;
            txtSqlUser.ForeColor = InkPrimary;
            txtSqlUser.BorderStyle = BorderStyle.FixedSingle;
            txtSqlUser.Font = new Font("Segoe UI", 8.75f);

            txtSqlPassword = new TextBox();
            txtSqlPassword.Text = config.sqlPassword;
            txtSqlPassword.Location = new Point(194, 216);
            txtSqlPassword.Width = 176;
            // The password is loaded in plain form into Text. UseSystemPasswordChar only changes
            // how it is displayed in the box.
            txtSqlPassword.UseSystemPasswordChar = true;
            txtSqlPassword.BackColor = BgSubtle;
            txtSqlPassword.ForeColor = InkPrimary;
            txtSqlPassword.BorderStyle = BorderStyle.FixedSingle;
            txtSqlPassword.Font = new Font("Segoe UI", 8.75f);
            pnlCfgBox2.Controls.AddRange(new Control[] { txtSqlUser, txtSqlPassword });

            btnTestSql = new Button();
            btnTestSql.Text = "Testar Ligação SQL";
            btnTestSql.Location = new Point(12, 258);
            btnTestSql.Width = 174;
            btnTestSql.Height = 28;
            btnTestSql.BackColor = BgSubtle;
            btnTestSql.ForeColor = InkSecondary;
            btnTestSql.FlatStyle = FlatStyle.Flat;
            btnTestSql.FlatAppearance.BorderColor = BorderLight;
            btnTestSql.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            btnTestSql.Cursor = Cursors.Hand;
            btnTestSql.Click += new System.EventHandler(this.btnTestSql_Click);

            // This button and the footer's btnSave have the same caption, but they call different
            // handlers: btnSaveAll_Click here and btnSaveConfig_Click in the footer.
            Button btnSaveAll = new Button();
            btnSaveAll.Text = "Guardar Tudo";
            btnSaveAll.Location = new Point(194, 258);
            btnSaveAll.Width = 176;
            btnSaveAll.Height = 28;
            btnSaveAll.BackColor = GreenOk;
            btnSaveAll.ForeColor = Color.White;
            btnSaveAll.FlatStyle = FlatStyle.Flat;
            btnSaveAll.FlatAppearance.BorderSize = 0;
            btnSaveAll.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            btnSaveAll.Cursor = Cursors.Hand;
            btnSaveAll.Click += new System.EventHandler(this.btnSaveAll_Click);
            pnlCfgBox2.Controls.AddRange(new Control[] { btnTestSql, btnSaveAll });

            // Destranca campos de rede apenas se o gateway ainda não foi ativado
            bool alreadyActivated = !string.IsNullOrEmpty(state.agentToken);
            // This branch runs only after txtSqlServer, numSqlPort, txtSqlDatabase, txtSqlUser,
            // txtSqlPassword, btnTestSql and btnUnlockSql have all been assigned. Whatever
            // SetSqlFieldsEnabled reads therefore already exists. With a token, the SQL group is
            // disabled and the unlock button stays visible.
            if (alreadyActivated)
            {
                SetSqlFieldsEnabled(false);
            }
            else
            {
                // Without a token, SetSqlFieldsEnabled is not called, so the SQL controls keep the
                // enabled state they were created with. The unlock button is hidden because there
                // is nothing to unlock.
                btnUnlockSql.Visible = false;
            }

            tabConfig.Controls.AddRange(new Control[] { pnlCfgBox1, pnlCfgBox2 });

            // Only the log and status pages go into the tab control, in that order. Index 0 is the
            // activity log and index 1 is the status page.
            tabControl.TabPages.AddRange(new TabPage[] { tabLogs, tabInfo });
            // Selecting the log page explicitly makes it the starting tab. Because the handler is
            // already attached, this can raise tabControl_SelectedIndexChanged during InitUI.
            tabControl.SelectedTab = tabLogs;

            // ---- FOOTER ----
            Panel pnlFooter = new Panel();
            // The footer's 42-pixel height, together with the 118-pixel header, is taken from the
            // 560-pixel form before the tab control gets the remaining client area.
            pnlFooter.Dock = DockStyle.Bottom;
            pnlFooter.Height = 42;
            pnlFooter.BackColor = BgCard;
            pnlFooter.Padding = new Padding(12, 6, 12, 6);

            Panel pnlFooterBorder = new Panel();
            pnlFooterBorder.Dock = DockStyle.Top;
            pnlFooterBorder.Height = 1;
            pnlFooterBorder.BackColor = BorderLight;
            pnlFooter.Controls.Add(pnlFooterBorder);

            // The footer row lays out as x 12 to 152 for this button, 158 to 290 for the hidden
            // save button, 298 to 644 for the brand text and 652 to 792 for the minimize button,
            // all on the same 28-pixel row.
            btnConfigLock = new Button();
            btnConfigLock.Text = "Configurações";
            btnConfigLock.Location = new Point(12, 7);
            btnConfigLock.Width = 140;
            btnConfigLock.Height = 28;
            btnConfigLock.BackColor = BgSubtle;
            btnConfigLock.ForeColor = InkSecondary;
            btnConfigLock.FlatStyle = FlatStyle.Flat;
            btnConfigLock.FlatAppearance.BorderColor = BorderLight;
            btnConfigLock.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            btnConfigLock.Cursor = Cursors.Hand;
            btnConfigLock.Click += new System.EventHandler(this.btnConfigLock_Click);

            btnSave = new Button();
            btnSave.Text = "Guardar Tudo";
            btnSave.Location = new Point(158, 7);
            btnSave.Width = 132;
            btnSave.Height = 28;
            btnSave.BackColor = GreenOk;
            btnSave.ForeColor = Color.White;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Font = new Font("Segoe UI", 8.25f, FontStyle.Bold);
            // The footer save button starts hidden. The gap it leaves between btnConfigLock and
            // the brand label stays empty until other code makes it visible.
            btnSave.Visible = false;
            btnSave.Cursor = Cursors.Hand;
            btnSave.Click += new System.EventHandler(this.btnSaveConfig_Click);

            lblFooterBrand = new Label();
            // Like the window title, the footer prints the raw store id, so an unset store reads
            // "Loja #0".
            lblFooterBrand.Text = "CALNOMEX Cockpit Sync v2.6.0 · Loja #" + config.storeId;
            lblFooterBrand.Location = new Point(298, 12);
            lblFooterBrand.Size = new Size(346, 18);
            lblFooterBrand.AutoSize = false;
            lblFooterBrand.AutoEllipsis = true;
            lblFooterBrand.Font = new Font("Segoe UI", 8f);
            lblFooterBrand.ForeColor = InkMuted;

            Button btnMinimizeFooter = new Button();
            btnMinimizeFooter.Text = "Minimizar para Tray";
            btnMinimizeFooter.Location = new Point(652, 7);
            btnMinimizeFooter.Width = 140;
            btnMinimizeFooter.Height = 28;
            btnMinimizeFooter.BackColor = BgSubtle;
            btnMinimizeFooter.ForeColor = InkSecondary;
            btnMinimizeFooter.FlatStyle = FlatStyle.Flat;
            btnMinimizeFooter.FlatAppearance.BorderColor = BorderLight;
            btnMinimizeFooter.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            btnMinimizeFooter.Cursor = Cursors.Hand;
            btnMinimizeFooter.Click += new System.EventHandler(this.btnMinimizeFooter_Click);

            pnlFooter.Controls.AddRange(new Control[] { btnConfigLock, btnSave, lblFooterBrand, btnMinimizeFooter });

            // The fill control has to be added first, because docking processes the collection
            // from the last control to the first. pnlHeader docks to the top, pnlFooter to the
            // bottom, and tabControl fills what is left. Adding tabControl last would let it claim
            // the full client area before the header and footer are placed.
            this.Controls.Add(tabControl);
            this.Controls.Add(pnlFooter);
            this.Controls.Add(pnlHeader);
        }
    }
}
