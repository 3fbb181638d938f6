/*
 * Helpers that drive the agent window inside the test process. Agent builds MainForm and pumps its
 * message loop while tests wait. It also reads private fields and calls private methods by
 * reflection, and answers any dialog through a 50 ms timer. Stub starts a Python script from the
 * stubs folder on a free local port and waits until that port accepts connections. Servers starts
 * the SQL and gateway scripts, points config.json at them and reads what the gateway stored. Test
 * parallelization is off for the assembly, so these shared files and settings are never used by
 * two tests at once.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using CalnoMex.Edge.Agent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CockpitSync.Tests
{
    /// <summary>Runs the agent's window in-process beside the program's files, and answers its dialogs as a user would.</summary>
    public sealed class Agent : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The nearest folder named "stubs", found by walking up from Dir. It is null when no
        /// parent folder has one.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        public readonly MainForm Form;
        /// <summary>
        /// The title of every dialog Answer handled, in order, with repeats included.
        /// </summary>
        public readonly List<string> Dialogs = new List<string>();
        /// <summary>Typed into the admin PIN prompt when it opens; null presses "Cancelar".</summary>
        public string Pin;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, also inside a modal dialog's message loop.
        /// That lets it answer a dialog while the test is still blocked in PerformClick.
        /// </summary>
        private readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };

        /// <summary>
        /// Deletes the config, the state, a copied XDL and the logs folder, then writes the given
        /// JSON. Call it before constructing an Agent so the form starts from these files.
        /// </summary>
        public static void Reset(string configJson = null, string stateJson = null)
        {
            foreach (string f in new[] { "config.json", "state.json", "ZSRest.xdl" }) File.Delete(Path.Combine(Dir, f));
            if (Directory.Exists(Path.Combine(Dir, "logs"))) Directory.Delete(Path.Combine(Dir, "logs"), true);
            if (configJson != null) File.WriteAllText(Path.Combine(Dir, "config.json"), configJson);
            if (stateJson != null) File.WriteAllText(Path.Combine(Dir, "state.json"), stateJson);
        }

        public Agent()
        {
            // The answerer starts before the form exists, so dialogs shown while the form loads
            // are answered too.
            answerer.Tick += (s, e) => Answer();
            answerer.Start();
            Form = new MainForm(false);
            Form.Show();
            Pump(300);
        }

        private void Answer()
        {
            // OpenForms is copied first because closing a form changes that collection during the
            // loop.
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                // The main window and hidden forms are skipped, and every other visible form is
                // treated as a dialog.
                if (open == Form || !open.Visible) continue;
                // The PIN box is recognised as the text box that masks its input.
                TextBox pinBox = All(open).OfType<TextBox>().FirstOrDefault(t => t.UseSystemPasswordChar);
                Dialogs.Add(open.Text);
                // When Pin is set, it is typed and confirmed. When Pin is null the prompt is
                // cancelled, and a dialog without a PIN box is simply closed.
                if (pinBox != null && Pin != null)
                {
                    pinBox.Text = Pin;
                    Find<Button>(open, "Confirmar").PerformClick();
                }
                else if (pinBox != null) Find<Button>(open, "Cancelar").PerformClick();
                else open.Close();
            }
        }

        /// <summary>
        /// Yields every descendant depth-first, each control before its children.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            // A prefix match, so captions with extra text still match. First throws when no
            // control of that type has such a caption.
            return All(root).OfType<T>().First(c => c.Text.StartsWith(text));
        }

        public void Click(string text)
        {
            Find<Button>(Form, text).PerformClick();
            // Lets the handlers posted by the click run before the test checks their effect.
            Pump(100);
        }

        public T Get<T>(string field)
        {
            // A wrong field name gives a null FieldInfo and a NullReferenceException. A wrong type
            // gives an InvalidCastException.
            return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        public void SyncNow()
        {
            // When the click is refused, isSyncing never turns true and the wait returns at once.
            Click("Sincronizar Agora");
            WaitForSync();
        }

        public void WaitForSync()
        {
            WaitFor(() => !Get<bool>("isSyncing"));
            // The extra pumping lets UI updates posted from the worker thread arrive.
            Pump(100);
        }

        public string Log { get { return Get<RichTextBox>("rtbLogs").Text; } }

        public static void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Calling Application.DoEvents about every 10 ms keeps the form and its dialogs
            // working while the test thread waits.
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static void WaitFor(Func<bool> condition, int ms = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The condition is checked before each wait, so one that is already true returns
            // without pumping. Otherwise the assert fails after ms, 15 s by default.
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < ms, "timed out waiting");
                Pump(20);
            }
        }

        public static string ReadFile(string name)
        {
            return File.ReadAllText(Path.Combine(Dir, name));
        }

        public void Dispose()
        {
            // The answerer stops first so it no longer touches forms. The sync timer is stopped so
            // no tick reaches a disposed form, and the tray icon is disposed so it does not stay
            // behind.
            answerer.Dispose();
            Get<System.Windows.Forms.Timer>("syncTimer").Stop();
            Get<NotifyIcon>("trayIcon").Dispose();
            Form.Dispose();
            Pump(50);
        }

        private static string FindStubs()
        {
            for (DirectoryInfo d = new DirectoryInfo(Dir); d != null; d = d.Parent)
            {
                if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine(d.FullName, "stubs");
            }
            return null;
        }

        /// <summary>Runs the built program as a user would and returns what it printed.</summary>
        public static string RunProgram(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "CockpitSync.exe") + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child while the test waits for it to exit.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }
    }

    /// <summary>One stand-in of stubs/ started on 127.0.0.1 with a free port.</summary>
    public sealed class Stub : IDisposable
    {
        public readonly int Port;
        private readonly Process process;

        public Stub(string script, params string[] args)
        {
            // Binding to port 0 makes the OS pick a free port, which is read and then released for
            // the script to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Every argument is wrapped in double quotes so paths with spaces survive.
            string argLine = string.Join(" ", new[] { Path.Combine(Agent.Stubs, script), Port.ToString() }.Concat(args).Select(a => "\"" + a + "\""));
            process = Process.Start(new ProcessStartInfo("python3", argLine) { UseShellExecute = false });
            // Waits until a TCP connect to the port succeeds, for 15 s at most.
            Agent.WaitFor(() => { try { using (new TcpClient("127.0.0.1", Port)) return true; } catch (SocketException) { return false; } });
        }

        public void Dispose()
        {
            // Kills the script only if it is still running, then waits for it to exit before the
            // next test starts.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>The POS SQL Server and the gateway stand-ins, with one store (code CMX-TESTE-1) in their stores.json.</summary>
    public sealed class Servers : IDisposable
    {
        public const string Code = "CMX-TESTE-1";
        public readonly string Data = Path.Combine(Agent.Dir, "gateway-data");
        public readonly Stub Sql, Gateway;

        public Servers()
        {
            // Removing the data folder gives each Servers an empty record of what the gateway
            // received.
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            // stores.json is written before the gateway script starts, because its path is passed
            // to that script.
            SetRevoked(false);
            Sql = new Stub("sqlserver.py", Path.Combine(Agent.Stubs, "zsrest.sql"));
            Gateway = new Stub("gateway.py", Path.Combine(Agent.Dir, "stores.json"), Data);
            // The config points the agent at both scripts; no SQL server name is written.
            Agent.Reset("{\"serverUrl\":\"http://127.0.0.1:" + Gateway.Port + "\",\"sqlPort\":" + Sql.Port + ",\"sqlDatabase\":\"zsrest\"}");
        }

        public void SetRevoked(bool revoked)
        {
            // Rewrites the whole file. RevocationBlocksTheAgentAcrossRestarts flips it while the
            // gateway is running.
            File.WriteAllText(Path.Combine(Agent.Dir, "stores.json"), "[{\"activationKey\":\"" + Code + "\",\"storeId\":7,\"storeName\":\"Casa Teste\",\"securityPin\":\"1357\",\"allowedDocs\":[\"FS\",\"FT\",\"FR\"],\"syncDays\":30,\"syncStartDate\":\"2026-01-01\",\"revoked\":" + (revoked ? "true" : "false") + "}]");
        }

        /// <summary>Bodies the gateway accepted at one endpoint.</summary>
        public List<Dictionary<string, object>> Received(string endpoint)
        {
            // The file holds one JSON body per line, and a missing file means nothing was
            // received.
            string path = Path.Combine(Data, endpoint + ".jsonl");
            if (!File.Exists(path)) return new List<Dictionary<string, object>>();
            return File.ReadAllLines(path).Select(l => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(l)).ToList();
        }

        /// <summary>Ids of the rows of one stream the gateway received, in order.</summary>
        public List<long> Ingested(string stream, string idColumn = "id")
        {
            // JavaScriptSerializer returns arrays as ArrayList and objects as dictionaries, so
            // rows are cast before their ids are read. Ids from every batch of the stream are
            // joined in file order.
            return Received("ingest").Where(b => (string)b["stream"] == stream)
                .SelectMany(b => ((System.Collections.ArrayList)b["rows"]).Cast<Dictionary<string, object>>())
                .Select(r => Convert.ToInt64(r[idColumn])).ToList();
        }

        public void Execute(string sql, params object[] values)
        {
            // Connects to the SQL script without a database name. Values bind to @p0, @p1… in
            // argument order.
            using (SqlConnection cn = new SqlConnection("Data Source=127.0.0.1," + Sql.Port + ";User ID=sa;Password=x"))
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Pairs through the onboarding card and waits for the first sync.</summary>
        public void Pair(Agent a)
        {
            a.Get<System.Windows.Forms.TextBox>("txtOnboardKey").Text = Code;
            a.Click("Ativar Loja & Siga");
            a.WaitForSync();
        }

        public void Dispose()
        {
            Sql.Dispose();
            Gateway.Dispose();
        }
    }
}
