/*
 * Tests of finding the POS database: an XDL file beside the program, no file at all, and a
 * UDL-style file written as UTF-16. A fourth test runs the SQL connection test against the SQL
 * script before and after that script stops.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;
using CalnoMex.Edge.Agent;
using Xunit;

namespace CockpitSync.Tests
{
    public class PosDatabaseTests
    {
        /// <summary>
        /// A distinct server name lets a test tell whether detection changed the field.
        /// </summary>
        const string Config = "{\"serverUrl\":\"http://127.0.0.1:9\",\"sqlServer\":\"pos-host\",\"sqlDatabase\":\"zsrest\",\"sqlUser\":\"sa\"}";

        [Fact]
        public void AutoDetectFindsXdlBesideTheProgram()
        {
            Agent.Reset(Config);
            // The program folder is the first place AutoDetect looks.
            File.Copy(Path.Combine(Agent.Stubs, "ZSRest.xdl"), Path.Combine(Agent.Dir, "ZSRest.xdl"));
            using (Agent a = new Agent())
            {
                a.Click("Auto-Detetar .XDL");
                Assert.Equal("127.0.0.1", a.Get<TextBox>("txtSqlServer").Text);
                // Port 14330 comes from the copied file and is also saved to config.json.
                Assert.Equal(14330, a.Get<NumericUpDown>("numSqlPort").Value);
                Assert.Equal("● POS Detetado (zsrest)", a.Get<Label>("lblOnboardStatus").Text);
                Assert.Contains("Deteção .XDL", a.Dialogs);
                Assert.Contains("\"sqlPort\":14330", Agent.ReadFile("config.json"));
            }
        }

        [Fact]
        public void NoXdlLeavesFieldsAndWarns()
        {
            Agent.Reset(Config);
            using (Agent a = new Agent())
            {
                a.Click("Auto-Detetar .XDL");
                Assert.Contains("[WARN] Nenhum ficheiro ZSRest.xdl", a.Log);
                // Without a file, the existing server value is kept.
                Assert.Equal("pos-host", a.Get<TextBox>("txtSqlServer").Text);
            }
        }

        [Fact]
        public void UdlFileParses()
        {
            string path = Path.Combine(Agent.Dir, "other.xdl");
            // Encoding.Unicode writes UTF-16 with a byte order mark. The header and the comment
            // line hold no '=', and the Provider and Persist Security Info keys are ignored.
            File.WriteAllText(path, "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\nProvider=SQLOLEDB.1;Password=pw;Persist Security Info=True;User ID=zs;Initial Catalog=zsrest;Data Source=host\\inst,1444\r\n", Encoding.Unicode);
            ZoneSoftConfig parsed = ZoneSoftDetector.ParseXdl(path);
            Assert.True(parsed.Found);
            Assert.Equal("host\\inst", parsed.Server);
            Assert.Equal(1444, parsed.Port);
            Assert.Equal("zsrest", parsed.Database);
            Assert.Equal("zs", parsed.User);
            Assert.Equal("pw", parsed.Password);
        }

        [Fact]
        public void ConnectionTestCountsDocumentsOrReportsTheError()
        {
            using (Stub sql = new Stub("sqlserver.py", Path.Combine(Agent.Stubs, "zsrest.sql")))
            {
                Agent.Reset(Config.Replace("pos-host", "127.0.0.1"));
                using (Agent a = new Agent())
                {
                    a.Pin = "5928";
                    a.Click("Configurações");
                    a.Get<NumericUpDown>("numSqlPort").Value = sql.Port;
                    a.Click("Testar Ligação SQL");
                    Assert.Contains("[OK] Ligação SQL OK (127.0.0.1 / zsrest): 5 documentos.", a.Log);
                    // Stopping the script makes the same test fail and log an error.
                    sql.Dispose();
                    a.Click("Testar Ligação SQL");
                    Assert.Contains("[ERROR] Falha na ligação SQL", a.Log);
                }
            }
        }
    }
}
