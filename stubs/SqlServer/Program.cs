// The stand-in for SQL Server over PostgreSQL: listens for TDS clients and serves each on its own thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            string listen = "127.0.0.1:1433", postgres = "Host=127.0.0.1;Port=5432", names = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--listen": listen = args[i + 1]; break;
                    case "--postgres": postgres = args[i + 1]; break;
                    case "--names": names = args[i + 1]; break;
                    default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
                }
            }
            if (args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: SqlServer --listen 127.0.0.1:1433 --postgres \"Host=127.0.0.1;Port=5432\" --names <folder>");
                return 2;
            }

            var files = new List<string>();
            if (names != null && Directory.Exists(names))
            {
                string tables = Path.Combine(names, "tables.sql");
                if (File.Exists(tables)) files.Add(tables);
                files.AddRange(Directory.GetFiles(names, "*.sql", SearchOption.AllDirectories)
                    .Where(f => Path.GetFullPath(f) != Path.GetFullPath(tables)).OrderBy(f => f, StringComparer.Ordinal));
            }
            string helpers = Path.Combine(AppContext.BaseDirectory, "tsql.sql");
            if (!File.Exists(helpers)) helpers = Path.Combine(AppContext.BaseDirectory, "..", "tsql.sql");
            if (File.Exists(helpers)) files.Add(helpers);
            Names.Load(files);

            int colon = listen.LastIndexOf(':');
            var endpoint = new IPEndPoint(IPAddress.Parse(listen.Substring(0, colon)), int.Parse(listen.Substring(colon + 1)));
            var listener = new TcpListener(endpoint);
            listener.Start();
            Log(0, $"listening on {endpoint}, PostgreSQL {postgres}, {Names.Count} names from {files.Count} files");
            int spid = 50;
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                var connection = new TdsConnection(client, postgres, Interlocked.Increment(ref spid));
                new Thread(connection.Run) { IsBackground = true }.Start();
            }
        }

        static readonly object LogLock = new object();

        public static void Log(int spid, string message)
        {
            lock (LogLock) Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{spid}] {message}");
        }

        /// <summary>Text on one line, cut to a length.</summary>
        public static string Short(string s, int max = 200)
        {
            if (s == null) return "";
            s = string.Join(" ", s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }
    }

    /// <summary>
    /// Result column names in the case the SQL wrote them: PostgreSQL folds unquoted names to lower case.
    /// Spellings come from the statement's own text first, then from the database's *.sql files.
    /// </summary>
    internal static class Names
    {
        static Dictionary<string, string> _global = new Dictionary<string, string>();

        public static int Count => _global.Count;

        public static void Load(IEnumerable<string> files)
        {
            var map = new Dictionary<string, string>();
            foreach (var f in files) Collect(File.ReadAllText(f), map, false);
            _global = map;
        }

        public static Dictionary<string, string> FromText(string text)
        {
            var map = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(text)) Collect(text, map, true);
            return map;
        }

        public static string Map(string name, Dictionary<string, string> local)
        {
            if (name == "?column?") return "";
            if (name.Any(char.IsUpper)) return name;
            if (local != null && local.TryGetValue(name, out var s)) return s;
            // Any mixed-case spelling collected from the statement or the files replaces an
            // all-lower-case name. A query that aliases a column as userid therefore returns
            // UserID when that spelling was collected, while SQL Server returns an alias exactly
            // as the query wrote it.
            return _global.TryGetValue(name, out s) ? s : name;
        }

        /// <summary>In the files, mixed case beats all upper case (keywords) and the first spelling of a rank wins;
        /// in a statement, its first spelling wins (a select list comes before the rest). All lower case adds nothing.</summary>
        static int Rank(string s) => s.Any(char.IsLower) ? 2 : 1;

        static void Add(string id, Dictionary<string, string> map, bool firstWins)
        {
            if (!id.Any(char.IsUpper)) return;
            string key = id.ToLowerInvariant();
            if (!map.TryGetValue(key, out var had) || (!firstWins && Rank(id) > Rank(had))) map[key] = id;
        }

        /// <summary>Identifiers in SQL text, skipping comments and string literals; [x] and "x" give x.</summary>
        static void Collect(string t, Dictionary<string, string> map, bool firstWins)
        {
            int i = 0, n = t.Length;
            while (i < n)
            {
                char c = t[i];
                if (c == '-' && i + 1 < n && t[i + 1] == '-') { while (i < n && t[i] != '\n') i++; }
                else if (c == '/' && i + 1 < n && t[i + 1] == '*') { int e = t.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; }
                else if (c == '\'') { i++; while (i < n) { if (t[i] == '\'') { if (i + 1 < n && t[i + 1] == '\'') i += 2; else break; } else i++; } i++; }
                else if (c == '"' || c == '[')
                {
                    char close = c == '"' ? '"' : ']';
                    int e = t.IndexOf(close, i + 1);
                    if (e < 0) break;
                    Add(t.Substring(i + 1, e - i - 1), map, firstWins);
                    i = e + 1;
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    int s = i;
                    while (i < n && (char.IsLetterOrDigit(t[i]) || t[i] == '_' || t[i] == '@' || t[i] == '#' || t[i] == '$')) i++;
                    if (c != '@') Add(t.Substring(s, i - s).TrimStart('#'), map, firstWins);
                }
                else i++;
            }
        }
    }
}
