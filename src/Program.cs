/*
 * Starts a Windows Forms tray agent and declares the plain data classes for its settings, saved
 * sync state and per-table watermarks. Main answers --version and exits before any other setup.
 * Otherwise it reads the preview and tray flags into static fields and creates a session-local
 * named event and mutex. If the mutex already existed, it signals the running copy and exits. If
 * not, it kills other processes with the same name, runs MainForm until it closes, and then
 * releases the mutex.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace CalnoMex.Edge.Agent
{
    /// <summary>
    /// Carries only a message, which is passed to the base Exception.
    /// </summary>
    public class LicenseRevokedException : Exception
    {
        public LicenseRevokedException(string message) : base(message) { }
    }

    /// <summary>
    /// Public fields, each starting with a default value.
    /// </summary>
    public class ConfigData
    {
        public string serverUrl = "https://sync-gateway.example";
        public string activationKey = "";
        public string sqlServer = "127.0.0.1";
        public int sqlPort = 1433;
        public string sqlDatabase = "";
        public string sqlUser = "sa";
        public string sqlPassword = "";
        public int storeId = 0;
        public int pollIntervalSeconds = 30;
        public bool autoStart = true;
        public bool minimizeToTray = true;
        public bool startMinimized = false;
        public string securityPin = "5928";
        public string uiTheme = "dark";
    }

    public class StateData
    {
        public string agentToken;
        public bool isRevoked = false;
        public string storeName = "";
        public int syncDays = 30;
        public string syncStartDate = "2026-01-01";
        /// <summary>
        /// Each StateData gets its own WatermarksData instance, so changing one instance's
        /// watermarks leaves other instances unchanged.
        /// </summary>
        public WatermarksData watermarks = new WatermarksData();
        /// <summary>
        /// Starts with nine codes, and every instance builds a new list.
        /// </summary>
        public System.Collections.Generic.List<string> allowedDocs = new System.Collections.Generic.List<string> { "FS", "FT", "FR", "FA", "NC", "IH", "CM", "CI", "QB" };
        public int priorityDays = 30;
        public string securityPin = "5928";
    }

    /// <summary>
    /// The timestamp fields hold ISO-8601 UTC strings with milliseconds, or null. The numeric
    /// fields start at 0.
    /// </summary>
    public class WatermarksData
    {
        public string documentos_ts = "2024-01-01T00:00:00.000Z";
        public string zsroi_ts = "2024-01-01T00:00:00.000Z";
        public string zsroi_items_ts = "2024-01-01T00:00:00.000Z";
        public long pedidos_id = 0;
        public string pedidos_ts = null;
        public long vendas_id = 0;
        public long anulacoes_id = 0;
        public long anulacoes_hm_id = 0;
        public long descontos_id = 0;
        public long caixa_idcx = 0;
        public string catalogos_ts = null;
        public string ponto_ts = null;
        public long wmMovimentos = 0;
        public long wmVendaDif = 0;
        public long wmKdsHist = 0;
        public long wmKdsRecent = 0;
        public string today_date = null;
        public string today_doc_ts = null;
        public long today_vendas_id = 0;
        public string history_target_date = null;
        public string last_history_sync_time = null;
        public string pos_min_date = null;
        public string completed_sync_start_date = null;
        public string doc_orderids_ts = "2024-01-01T00:00:00.000Z";
        public string gaveta_ts = "2024-01-01T00:00:00.000Z";
    }

    static class Program
    {
        /// <summary>
        /// Created already owned by the thread running Main and held for the whole message loop.
        /// </summary>
        public static Mutex SingleInstanceMutex;
        public static EventWaitHandle RestoreEvent;
        /// <summary>
        /// Only goes up when Kill returns without throwing.
        /// </summary>
        public static int TerminatedDuplicateProcessesCount = 0;
        public static bool PreviewMode = false;
        public static string PreviewTheme = "dark";
        public static int PreviewTab = 0;
        public static string PreviewOut = null;

        [STAThread]
        static void Main(string[] args)
        {
            // --version: print the version and exit WITHOUT
            // creating the single-instance mutex / messing with a running instance.
            if (args.Length > 0 && args[0].Equals("--version", StringComparison.OrdinalIgnoreCase))
            {
                // Writes with no trailing newline.
                Console.Out.Write("2.6.0");
                Console.Out.Flush();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool startHiddenTray = false;

            // --preview reads up to three following arguments as theme, tab and output. For
            // example, "--preview light 2 out.png" gives PreviewTheme "light", PreviewTab 2 and
            // PreviewOut "out.png". A tab that is not an integer leaves PreviewTab at 0. The
            // following arguments are taken as they are, even when they are flags.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("--preview", StringComparison.OrdinalIgnoreCase)) {
                    PreviewMode = true;
                    if (i + 1 < args.Length) PreviewTheme = args[i+1];
                    if (i + 2 < args.Length) { int tab; if (int.TryParse(args[i+2], out tab)) PreviewTab = tab; }
                    if (i + 3 < args.Length) PreviewOut = args[i+3];
                }
            }

            // All arguments are scanned here, including those already read as preview values, so
            // "--preview --tray" also starts hidden.
            foreach (string arg in args)
            {
                if (arg.Equals("--tray", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase))
                {
                    startHiddenTray = true;
                }
            }

            // 1. Inicializar o Evento de Restauração da janela (Event Wait Handle)
            try
            {
                // With AutoReset, one Set releases one waiter and then resets. If creation throws,
                // RestoreEvent stays null and the signal below is skipped.
                RestoreEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CalnoMex_Cockpit_EdgeSync_RestoreEvent");
            }
            catch { }

            // 2. Verificar Single Instance (Mutex) - o Mutex é local à sessão
            bool createdNew;
            try
            {
                // If creation throws, createdNew is forced to true, so this process carries on as
                // the main instance without holding a mutex.
                SingleInstanceMutex = new Mutex(true, "Local\\CalnoMex_Cockpit_EdgeSync_SingleInstance", out createdNew);
            }
            catch
            {
                createdNew = true;
            }

            // A second launch with --tray or --minimized exits without signalling, so a hidden
            // instance stays hidden.
            if (!createdNew)
            {
                // A instância principal já está aberta. Avisar para restaurar a janela se necessário.
                if (!startHiddenTray && RestoreEvent != null)
                {
                    try
                    {
                        RestoreEvent.Set();
                    }
                    catch { }
                }
                return; // Abortar abertura de segunda instância
            }

            // 3. Terminar processos duplicados forçadamente do mesmo aplicativo
            try
            {
                // Only reached by the process that created the mutex. Processes are matched by
                // name alone, so every other process with the same name is killed. A failure to
                // list or kill them is ignored.
                Process current = Process.GetCurrentProcess();
                Process[] sameNameProcs = Process.GetProcessesByName(current.ProcessName);
                foreach (Process proc in sameNameProcs)
                {
                    if (proc.Id != current.Id)
                    {
                        try
                        {
                            proc.Kill();
                            TerminatedDuplicateProcessesCount++;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // 4. Iniciar o Formulário e o Loop de Mensagens
            MainForm form = new MainForm(startHiddenTray);
            // Blocks until the form's message loop ends.
            Application.Run(form);

            // 5. Liberação limpa do Mutex ao final
            try
            {
                if (SingleInstanceMutex != null)
                {
                    // ReleaseMutex has to run on the thread that acquired the mutex. That is this
                    // thread, because Application.Run returns here. Close then frees the handle.
                    SingleInstanceMutex.ReleaseMutex();
                    SingleInstanceMutex.Close();
                }
            }
            catch { }
        }
    }
}
