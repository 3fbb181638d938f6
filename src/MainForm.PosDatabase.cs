using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace CalnoMex.Edge.Agent
{
    public partial class MainForm : Form
    {
        /// <summary>The one place that turns SQL settings into a connection string ("Testar Ligação SQL" and the sync).</summary>
        private static string BuildConnectionString(string server, int port, string database, string user, string password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = port == 1433 ? server : server + "," + port;
            builder.InitialCatalog = database;
            builder.UserID = user;
            builder.Password = password;
            builder.ConnectTimeout = 10;
            builder.ApplicationName = "CALNOMEX Cockpit Sync";
            return builder.ConnectionString;
        }

        private void ApplyZoneSoftConfig(ZoneSoftConfig detected, bool save)
        {
            txtSqlServer.Text = config.sqlServer = detected.Server;
            numSqlPort.Value = config.sqlPort = detected.Port;
            txtSqlDatabase.Text = config.sqlDatabase = detected.Database ?? "";
            if (!string.IsNullOrEmpty(detected.User)) txtSqlUser.Text = config.sqlUser = detected.User;
            if (detected.Password != null) txtSqlPassword.Text = config.sqlPassword = detected.Password;
            lastDetectedXdlPath = detected.XdlPath;
            lblZoneSoftFile.Text = "Ficheiro .xdl: " + detected.XdlPath;
            lblZoneSoftFile.ForeColor = GreenOk;
            lblOnboardStatus.Text = "● POS Detetado (" + config.sqlDatabase + ")";
            lblOnboardStatus.ForeColor = GreenOk;
            if (save)
            {
                SaveConfig();
                RefreshStatusLabels();
                AppendLog("Base de dados POS detetada em " + detected.XdlPath + ": " + config.sqlServer + ":" + config.sqlPort + " / " + config.sqlDatabase, "OK");
                MessageBox.Show(this, "Ligação ao POS configurada a partir de:\n" + detected.XdlPath + "\n\nServidor: " + config.sqlServer + ":" + config.sqlPort + "\nBase de dados: " + config.sqlDatabase, "Deteção .XDL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void btnAutoDetect_Click(object sender, EventArgs e)
        {
            ZoneSoftConfig detected = ZoneSoftDetector.AutoDetect(true);
            if (detected.Found)
            {
                ApplyZoneSoftConfig(detected, true);
                return;
            }
            AppendLog("Nenhum ficheiro ZSRest.xdl encontrado neste computador. Indique o ficheiro em Procurar .XDL...", "WARN");
            MessageBox.Show(this, "Não foi encontrado nenhum ficheiro ZSRest.xdl.\nUse \"Procurar .XDL...\" ou preencha os dados SQL manualmente.", "Deteção .XDL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void btnDetectZoneSoft_Click(object sender, EventArgs e)
        {
            btnAutoDetect_Click(sender, e);
        }

        private void btnBrowseXdl_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Selecionar ZSRest.xdl do POS";
                dialog.Filter = "Ficheiros XDL (*.xdl)|*.xdl|Todos os ficheiros (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                ZoneSoftConfig chosen = ZoneSoftDetector.ParseXdl(dialog.FileName);
                if (chosen.Found)
                {
                    ApplyZoneSoftConfig(chosen, true);
                    return;
                }
                AppendLog("O ficheiro " + dialog.FileName + " não contém um servidor SQL (Data Source).", "WARN");
                MessageBox.Show(this, "O ficheiro escolhido não contém um servidor SQL (Data Source).", "Deteção .XDL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnTestSql_Click(object sender, EventArgs e)
        {
            string connectionString = BuildConnectionString(txtSqlServer.Text.Trim(), (int)numSqlPort.Value, txtSqlDatabase.Text.Trim(), txtSqlUser.Text.Trim(), txtSqlPassword.Text);
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand count = new SqlCommand("SELECT COUNT(*) FROM documentos WITH (NOLOCK)", connection))
                {
                    connection.Open();
                    long documents = Convert.ToInt64(count.ExecuteScalar());
                    AppendLog("Ligação SQL OK (" + txtSqlServer.Text.Trim() + " / " + txtSqlDatabase.Text.Trim() + "): " + documents + " documentos.", "OK");
                    MessageBox.Show(this, "Ligação SQL estabelecida com sucesso.\nDocumentos na base de dados: " + documents, "Testar Ligação SQL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                AppendLog("Falha na ligação SQL: " + ex.Message, "ERROR");
                MessageBox.Show(this, "Não foi possível ligar ao SQL Server do POS:\n" + ex.Message, "Testar Ligação SQL", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
