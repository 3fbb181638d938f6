/*
 * Checks that turning on the service and auto-start writes the current user's Run registry value
 * and a watchdog entry. It also checks that unticking auto-start in the settings removes the Run
 * value. The watchdog entry is read from the file named by SCHTASKS_FILE, with the stubs folder
 * placed first on PATH.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CockpitSync.Tests
{
    public class AutoStartTests
    {
        static string RunValue()
        {
            // Returns null when either the Run key or the value is missing.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return run == null ? null : (string)run.GetValue("CalnoMex Cockpit Sync");
        }

        [Fact]
        public void InstallWritesRunValueAndWatchdogTaskAndUntickingRemovesIt()
        {
            string tasks = Path.Combine(Agent.Dir, "schtasks.tasks");
            File.Delete(tasks);
            Environment.SetEnvironmentVariable("SCHTASKS_FILE", tasks);
            // With the stubs folder first on PATH, a program of the same name there is found
            // before any other.
            Environment.SetEnvironmentVariable("PATH", Agent.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Agent.Reset("{\"serverUrl\":\"http://127.0.0.1:9\",\"sqlDatabase\":\"zsrest\",\"autoStart\":false}");
            using (Agent a = new Agent())
            {
                a.Click("Ativar Serviço & Arranque");
                Assert.Contains("[OK] Serviço & arranque automático instalados", a.Log);
                string exe = "\"" + Path.Combine(Agent.Dir, "CockpitSync.exe") + "\" --tray";
                Assert.Equal(exe, RunValue());
                // The entry holds the task name, the command line and the schedule, separated by
                // tabs.
                Assert.Contains("CalnoMex Cockpit Sync Watchdog\t" + exe + "\tMINUTE/5", File.ReadAllText(tasks));
                Assert.Contains("\"autoStart\":true", Agent.ReadFile("config.json"));

                a.Pin = "5928";
                a.Click("Configurações");
                a.Get<CheckBox>("chkAutoStart").Checked = false;
                a.Click("Guardar Tudo");
                // Saving with the box unticked deletes the Run value, so RunValue returns null.
                Assert.Null(RunValue());
            }
        }
    }
}
