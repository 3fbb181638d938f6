using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CalnoMex.Edge.Agent
{
    public partial class MainForm : Form
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AutoStartName = "CalnoMex Cockpit Sync";

        private static string TrayCommandLine
        {
            get { return "\"" + new Uri(typeof(MainForm).Assembly.CodeBase).LocalPath + "\" --tray"; }
        }

        private static string StartupCmdPath
        {
            get
            {
                string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                return string.IsNullOrEmpty(startup) || !Directory.Exists(startup) ? null : Path.Combine(startup, AutoStartName + ".cmd");
            }
        }

        /// <summary>Ticked: the HKCU Run value; unticked: removes it and the Startup .cmd.</summary>
        private void ApplyAutoStartSetting()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (config.autoStart) run.SetValue(AutoStartName, TrayCommandLine);
                else run.DeleteValue(AutoStartName, false);
            }
            if (!config.autoStart && StartupCmdPath != null && File.Exists(StartupCmdPath)) File.Delete(StartupCmdPath);
        }

        private void InstallServiceAndAutoStart()
        {
            config.autoStart = true;
            chkAutoStart.Checked = true;
            bool allOk = true;
            try
            {
                ApplyAutoStartSetting();
            }
            catch (Exception ex)
            {
                allOk = false;
                AppendLog("Arranque automático (registo Run) falhou: " + ex.Message, "WARN");
            }
            try
            {
                if (StartupCmdPath != null) File.WriteAllText(StartupCmdPath, "@echo off\r\nstart \"\" " + TrayCommandLine + "\r\n");
            }
            catch (Exception ex)
            {
                allOk = false;
                AppendLog("Atalho na pasta Arranque falhou: " + ex.Message, "WARN");
            }
            try
            {
                string args = "/Create /F /SC MINUTE /MO 5 /TN \"" + AutoStartName + " Watchdog\" /TR \"" + TrayCommandLine.Replace("\"", "\\\"") + "\"";
                using (Process schtasks = Process.Start(new ProcessStartInfo("schtasks", args) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (!schtasks.WaitForExit(15000) || schtasks.ExitCode != 0) throw new InvalidOperationException("schtasks terminou sem sucesso");
                }
            }
            catch (Exception ex)
            {
                allOk = false;
                AppendLog("Tarefa Watchdog (schtasks) falhou: " + ex.Message, "WARN");
            }
            SaveConfig();
            RefreshStatusLabels();
            if (allOk) AppendLog("Serviço & arranque automático instalados (Registo Run + Startup + Tarefa Watchdog).", "OK");
        }

        private void btnEnableAutoStart_Click(object sender, EventArgs e)
        {
            InstallServiceAndAutoStart();
        }

        private void btnEnableAutoStart2_Click(object sender, EventArgs e)
        {
            InstallServiceAndAutoStart();
        }
    }
}
