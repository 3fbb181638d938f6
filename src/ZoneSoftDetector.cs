/*
 * Finds the POS's ZSRest.xdl file and reads its SQL Server connection settings. AutoDetect checks
 * the program's own folder first, then the known install folders under each ready fixed drive, and
 * parses the first file it finds. With deepSearch it then walks each drive through Search.
 * ParseXdl turns the file into a ZoneSoftConfig, and when nothing is found an empty one with Found
 * false is returned.
 */
using System;
using System.IO;
using System.Linq;

namespace CalnoMex.Edge.Agent
{
    /// <summary>SQL Server connection read from the POS's ZSRest.xdl.</summary>
    public class ZoneSoftConfig
    {
        /// <summary>
        /// Becomes true only once a server key has been read. A file with just a database or user
        /// still leaves it false.
        /// </summary>
        public bool Found;
        public string XdlPath;
        public string Server;
        /// <summary>
        /// This default is kept when the server value has no ",port" part, or when the part after
        /// the comma is not a number.
        /// </summary>
        public int Port = 1433;
        public string Database;
        public string User;
        public string Password;
    }

    public static class ZoneSoftDetector
    {
        private const string XdlName = "ZSRest.xdl";
        /// <summary>
        /// Each entry is a list of path segments joined under a drive root. For example, C:\ with
        /// "Program Files (x86)" and "ZoneSoft" gives C:\Program Files (x86)\ZoneSoft.
        /// </summary>
        private static readonly string[][] InstallFolders =
        {
            new[] { "ZoneSoft" }, new[] { "ZSRest" }, new[] { "ZoneSoft", "ZSRest" },
            new[] { "Program Files", "ZoneSoft" }, new[] { "Program Files (x86)", "ZoneSoft" }, new[] { "Program Files (x86)", "ZoneSoft", "ZSRest" }
        };

        /// <summary>Looks beside the program and in the usual install folders of each fixed drive;
        /// deepSearch also walks each fixed drive two folder levels down.</summary>
        public static ZoneSoftConfig AutoDetect(bool deepSearch)
        {
            string[] roots = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToArray();
            // The sequence is lazy and ordered: the base directory, then all six folders of the
            // first drive, then those of the next drive. The first hit wins.
            var candidates = new[] { AppDomain.CurrentDomain.BaseDirectory }
                .Concat(roots.SelectMany(root => InstallFolders.Select(parts => Path.Combine(new[] { root }.Concat(parts).ToArray()))));
            foreach (string dir in candidates)
            {
                string path = Path.Combine(dir, XdlName);
                if (File.Exists(path)) return ParseXdl(path);
            }
            if (deepSearch)
            {
                foreach (string root in roots)
                {
                    // Level 2 means the root itself, its subfolders and their subfolders are
                    // checked.
                    string found = Search(root, 2);
                    if (found != null) return ParseXdl(found);
                }
            }
            return new ZoneSoftConfig();
        }

        /// <summary>
        /// Searches depth-first, checking this folder's file before its subfolders. A folder that
        /// cannot be listed or read yields null, so its siblings are still searched.
        /// </summary>
        private static string Search(string dir, int levels)
        {
            try
            {
                string path = Path.Combine(dir, XdlName);
                if (File.Exists(path)) return path;
                // At level 0 the file is checked but no subfolders are opened.
                if (levels == 0) return null;
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    string found = Search(sub, levels - 1);
                    if (found != null) return found;
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return null;
        }

        /// <summary>Reads connection-string pairs separated by ';' or line breaks (any BOM); other keys are ignored.</summary>
        public static ZoneSoftConfig ParseXdl(string path)
        {
            ZoneSoftConfig result = new ZoneSoftConfig { XdlPath = path };
            // ReadAllText picks the encoding from a byte order mark, so UTF-16 files parse too.
            // Splitting on line breaks as well as ';' leaves header and comment lines as pieces
            // without '=', which are skipped.
            foreach (string pair in File.ReadAllText(path).Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) continue;
                string key = pair.Substring(0, eq).Trim().ToLowerInvariant();
                // Only the first '=' splits the pair, so a value may itself contain '='. A key
                // repeated later overwrites the earlier value.
                string value = pair.Substring(eq + 1).Trim();
                if (key == "data source" || key == "server")
                {
                    // A value such as "host\inst,1444" gives Server "host\inst" and Port 1444.
                    // Without a comma, the whole value is the server.
                    int comma = value.IndexOf(','), port;
                    result.Server = comma < 0 ? value : value.Substring(0, comma).Trim();
                    if (comma >= 0 && int.TryParse(value.Substring(comma + 1).Trim(), out port)) result.Port = port;
                    result.Found = true;
                }
                else if (key == "initial catalog" || key == "database") result.Database = value;
                else if (key == "user id" || key == "user" || key == "uid") result.User = value;
                else if (key == "password" || key == "pwd") result.Password = value;
            }
            return result;
        }
    }
}
