using System;
using System.Windows.Forms;

namespace CalnoMex.Edge.Agent
{
    public partial class MainForm : Form
    {
        private void btnConfigLock_Click(object sender, EventArgs e)
        {
            ToggleConfigLock();
        }

        private void SaveAllConfigs()
        {
            config.serverUrl = txtServerUrl.Text.Trim();
            config.activationKey = txtActivationKey.Text.Trim();
            config.storeId = (int)numStoreId.Value;
            config.autoStart = chkAutoStart.Checked;
            config.minimizeToTray = chkMinimizeToTray.Checked;
            config.startMinimized = chkStartMinimized.Checked;
            config.pollIntervalSeconds = (int)numInterval.Value;
            config.sqlServer = txtSqlServer.Text.Trim();
            config.sqlPort = (int)numSqlPort.Value;
            config.sqlDatabase = txtSqlDatabase.Text.Trim();
            config.sqlUser = txtSqlUser.Text.Trim();
            config.sqlPassword = txtSqlPassword.Text;
            SaveConfig();
            try
            {
                ApplyAutoStartSetting();
            }
            catch (Exception ex)
            {
                AppendLog("Arranque automático não aplicado: " + ex.Message, "WARN");
            }

            syncTimer.Interval = config.pollIntervalSeconds * 1000;
            lblZoneSoftFile.Text = string.IsNullOrEmpty(config.sqlDatabase) ? "Ficheiro .xdl: (deteção automática ativa)" : ("BD ativa: " + config.sqlDatabase + " (" + config.sqlServer + ")");
            lblZoneSoftFile.ForeColor = !string.IsNullOrEmpty(config.sqlDatabase) ? GreenOk : InkMuted;
            RefreshStatusLabels();
        }

        private void btnSaveAll_Click(object sender, EventArgs e)
        {
            SaveAllConfigs();
            AppendLog("Configurações guardadas em config.json.", "OK");
        }

        private void btnSaveConfig_Click(object sender, EventArgs e)
        {
            btnSaveAll_Click(sender, e);
        }

        private void btnUnlockSql_Click(object sender, EventArgs e)
        {
            if (PromptAdminPin("Editar a ligação SQL do POS"))
            {
                SetSqlFieldsEnabled(true);
                btnUnlockSql.Visible = false;
                AppendLog("Campos SQL desbloqueados para edição.", "INFO");
            }
        }
    }
}
