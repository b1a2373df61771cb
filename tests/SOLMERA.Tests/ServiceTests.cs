using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySqlConnector;
using Xunit;

namespace SOLMERA.Tests
{
    /// <summary>
    /// Runs the real service executable from a copy of the output folder, under a pseudo-terminal
    /// (as in a console, where Ctrl+C and ReadKey work), against this test's own TCP listener as the
    /// switchboard and the MariaDB database solmera_test built from the shipped schema.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string Database = "solmera_test";
        private const string End = "END OF TEST";
        private static readonly string Root = FindRoot();
        private static bool _schemaLoaded;

        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solmera-service-" + Guid.NewGuid())).FullName;
        private TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringBuilder _output = new StringBuilder();
        private Process _process;

        public ServiceTests()
        {
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "bin")).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
            _listener.Start();
            if (!_schemaLoaded)
                Sql($"DROP DATABASE IF EXISTS {Database}; " + File.ReadAllText(Path.Combine(Root, "002_SOLMERACDRService", "schema.sql")).Replace("ses_kayit_db", Database), false);
            _schemaLoaded = true;
            Sql("TRUNCATE cdr_logs; TRUNCATE wakeup_logs; TRUNCATE emergency_call_logs");
        }

        private int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private string Log => Directory.Exists(Path.Combine(_dir, "logs"))
            ? Directory.GetFiles(Path.Combine(_dir, "logs")).Select(File.ReadAllText).SingleOrDefault() ?? ""
            : "";

        [Fact]
        public void StartWritesTheDaysLogAndChecksTheDatabase()
        {
            Start();
            WaitFor(() => Log.Contains("Santrale bağlanılıyor"));

            Assert.True(File.Exists(Path.Combine(_dir, "logs", $"cdr_reader_{DateTime.Now:yyyyMMdd}.log")));
            Assert.Contains("[INFO] CDR servisi başlatıldı", Log);
            Assert.Contains("Veritabanı bağlantısı başarılı", Log);
        }

        [Fact]
        public void MissingConfigStopsWithItsMessage()
        {
            StartProcess();
            WaitFor(() => Output.Contains("Config dosyası bulunamadı"));
            Press("x");

            Assert.True(_process.WaitForExit(10000));
            Assert.False(Directory.Exists(Path.Combine(_dir, "logs")));
        }

        [Fact]
        public void UnreachableDatabaseStopsTheService()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            Start(("db_port", closedPort.ToString()));
            WaitFor(() => Log.Contains("Veritabanı bağlantısı başarısız!"));
            Press("x");

            Assert.True(_process.WaitForExit(10000));
            Assert.DoesNotContain("Santrale bağlanılıyor", Log);
        }

        [Fact]
        public void ConnectsAndSendsUsernameAndPasswordAsLines()
        {
            Start(("telnet_username", "operator"), ("telnet_password", "s3cret"));
            using (var switchboard = Accept())
            {
                var reader = new StreamReader(switchboard.GetStream(), Encoding.ASCII);
                Assert.Equal("operator", reader.ReadLine());
                Assert.Equal("s3cret", reader.ReadLine());
            }
        }

        [Fact]
        public void RetriesARefusedConnectAndReconnectsAfterADroppedLink()
        {
            var port = Port;
            _listener.Stop();
            Start(("telnet_port", port.ToString()));
            WaitFor(() => Log.Contains("Santral bağlantı hatası"));

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Accept().Close();
            using (Accept())
            {
                Assert.Contains("CDR okuma döngüsü sonlandı", Log);
            }
        }

        [Fact]
        public void StoresCallRecords()
        {
            Feed("236  0  00:01:30  08/09/25  10:15  O5551234",
                 "2025-09-10 09:00:00,301,5550000,outgoing,answered,60");

            Assert.Equal(new[]
            {
                "2025-09-08 10:15:00|236|5551234|outgoing|answered|90|236|0",
                "2025-09-10 09:00:00|301|5550000|outgoing|answered|60||"
            }, Rows("SELECT call_date, caller_number, called_number, call_type, call_status, call_duration, subscriber_number, trunk_number FROM cdr_logs ORDER BY id"));
        }

        [Fact]
        public void MapsEachColumnLayoutToCallerCalledTypeAndTrunk()
        {
            Feed("236  1  00:00:45  08/09/25  10:20  I5559876",
                 "237  1  00:00:00  08/09/25  10:25  R227",
                 "5551234  238  00:02:00  08/09/25  11:00  E5067",
                 "5551234  239  12  00:03:00  08/09/25  12:00  T219",
                 "5551234  240  13  03:36:46  08/09/25  13:00  O234",
                 "5551234  241  14  00:00:10  08/09/25  14:00  I225",
                 "2025-09-08 15:00:00,242,5550000,incoming,missed,0");

            Assert.Equal(new[]
            {
                "5559876|236|incoming|answered|45|236|1",
                "237|227|ring|missed|0|237|1",
                "238|5067|Dahili|answered|120|238|",
                "239|219|transfer|answered|180|239|12",
                "240|234|outgoing|answered|13006|240|13",
                "225|241|incoming|answered|10|241|14",
                "242|5550000|incoming|missed|0||"
            }, Rows("SELECT caller_number, called_number, call_type, call_status, call_duration, subscriber_number, trunk_number FROM cdr_logs ORDER BY id"));
        }

        [Fact]
        public void StoresARepeatedRecordOnce()
        {
            Feed("236  0  00:01:30  08/09/25  10:15  O5551234",
                 "236  0  00:01:30  08/09/25  10:15  O5551234",
                 "EMERGENZA : 227 ==>STA: 234 !!! (WL) D)08/09/25 S)22:40",
                 "EMERGENZA : 227 ==>STA: 234 !!! (WL) D)08/09/25 S)22:40");

            Assert.Single(Rows("SELECT id FROM cdr_logs"));
            Assert.Single(Rows("SELECT id FROM emergency_call_logs"));
        }

        [Fact]
        public void StoresWakeupRecords()
        {
            Feed("//ROOM 236  WAKEUP S)07:00 SET! 08/09/25 E)06:05");

            Assert.Equal(new[] { "236|2025-09-08 06:05:00|07:00:00|active|//ROOM 236  WAKEUP S)07:00 SET! 08/09/25 E)06:05" },
                Rows("SELECT subscriber_number, record_date, wakeup_time, status, raw_data FROM wakeup_logs"));
        }

        [Fact]
        public void MapsEachWakeupStatus()
        {
            Feed("//ROOM 301  WAKEUP S)06:30 SET!",
                 "//ROOM 302  WAKEUP S)06:30 ANSWERED!",
                 "//ROOM 303  WAKEUP S)06:30 NOT ANSWERED!",
                 "//ROOM 304  WAKEUP S)06:30 ERASED!");

            Assert.Equal(new[] { "301|active", "302|completed", "303|failed", "304|cancelled" },
                Rows("SELECT subscriber_number, status FROM wakeup_logs ORDER BY id"));
        }

        [Fact]
        public void StoresEmergencyCalls()
        {
            Feed("EMERGENZA : 227 ==>STA: 234 !!! (WL) D)08/09/25 S)22:40",
                 "ESP: EMERGENZA  : 228 ==> STA: 235 !!! (WL) D)08/09/25 S)22:45");

            Assert.Equal(new[]
            {
                "227|234|2025-09-08 22:40:00|EMERGENZA : 227 ==>STA: 234 !!! (WL) D)08/09/25 S)22:40",
                "228|235|2025-09-08 22:45:00|ESP: EMERGENZA  : 228 ==> STA: 235 !!! (WL) D)08/09/25 S)22:45"
            }, Rows("SELECT caller_subscriber, answered_subscriber, call_date, raw_data FROM emergency_call_logs ORDER BY id"));
        }

        [Fact]
        public void SkipsSystemMessagesAndUnparseableLines()
        {
            Feed("Welcome to the switchboard",
                 "login: admin",
                 "192.168.1.2:23",
                 "port 23",
                 "236  0  badtime  08/09/25  10:15  O5551234",
                 "random noise");

            Assert.Empty(Rows("SELECT id FROM cdr_logs UNION ALL SELECT id FROM wakeup_logs UNION ALL SELECT id FROM emergency_call_logs"));
            Assert.Contains("[SKIP] Sistem mesajı atlanıyor: Welcome to the switchboard", Log);
        }

        [Fact]
        public void CtrlCClosesTheLinkAndStops()
        {
            Start();
            using (var switchboard = Accept())
            {
                WaitFor(() => Log.Contains("CDR kayıtları okunuyor..."));
                Press("\u0003");

                Assert.True(_process.WaitForExit(10000));
                Assert.Equal(0, switchboard.GetStream().Read(new byte[16], 0, 16));
                Assert.Contains("Servis durduruluyor...", Log);
                Assert.EndsWith("CDR servisi durduruldu", Log.TrimEnd());
            }
        }

        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
            {
                Press("\u0003");
                if (!_process.WaitForExit(5000))
                    _process.Kill();
            }
            _listener.Stop();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Types on the service's terminal: a key for ReadKey, or Ctrl+C.
        /// </summary>
        private void Press(string keys)
        {
            _process.StandardInput.Write(keys);
            _process.StandardInput.Flush();
        }

        private string Output
        {
            get
            {
                lock (_output)
                    return _output.ToString();
            }
        }

        /// <summary>
        /// Writes config.ini beside the copied executable, each (key, value) replacing the default.
        /// </summary>
        private void Start(params (string Key, string Value)[] settings)
        {
            var values = new Dictionary<string, string>
            {
                ["db_host"] = "localhost", ["db_port"] = "3306", ["telnet_port"] = Port.ToString(),
                ["telnet_username"] = "", ["telnet_password"] = ""
            };
            foreach (var (key, value) in settings)
                values[key] = value;
            File.WriteAllText(Path.Combine(_dir, "config.ini"), $@"[DATABASE]
db_host = {values["db_host"]}
db_port = {values["db_port"]}
db_name = {Database}
db_username = root
db_password =

[CENTRAL]
telnet_host = 127.0.0.1
telnet_port = {values["telnet_port"]}
telnet_username = {values["telnet_username"]}
telnet_password = {values["telnet_password"]}

[PATHS]
logs_folder = {Path.Combine(_dir, "logs")}

[SETTINGS]
reconnect_interval = 1
");
            StartProcess();
        }

        private void StartProcess()
        {
            var startInfo = new ProcessStartInfo("script", "-qfc \"mono SOLMERA.CDRService.exe\" /dev/null")
            {
                WorkingDirectory = _dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            _process = Process.Start(startInfo);
            _process.OutputDataReceived += (s, e) =>
            {
                lock (_output)
                    _output.AppendLine(e.Data);
            };
            _process.BeginOutputReadLine();
        }

        /// <summary>
        /// Starts the service, sends the lines as the switchboard once the service has skipped its first
        /// two seconds, and waits until a last line has been handled, so that every earlier line has been
        /// stored or skipped. The first line's CR and LF go in two writes, as a chunk may split them.
        /// </summary>
        private void Feed(params string[] lines)
        {
            Start();
            using (var switchboard = Accept())
            {
                WaitFor(() => Log.Contains("İlk sistem mesajları atlandı"));
                var data = Encoding.ASCII.GetBytes(string.Join("\r\n", lines.Concat(new[] { End })) + "\r\n");
                var split = Array.IndexOf(data, (byte)'\n');
                switchboard.GetStream().Write(data, 0, split);
                Thread.Sleep(500);
                switchboard.GetStream().Write(data, split, data.Length - split);
                WaitFor(() => Log.Contains("Geçersiz CDR formatı: " + End));
            }
        }

        private TcpClient Accept()
        {
            var accept = _listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(20000), "the service did not connect\n" + Output);
            return accept.Result;
        }

        private void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out; the service printed:\n" + Output);
                Thread.Sleep(100);
            }
        }

        private static List<string> Rows(string sql)
        {
            var rows = new List<string>();
            using (var conn = Open(true))
            using (var reader = new MySqlCommand(sql, conn).ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i =>
                        reader.GetValue(i) is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : reader.GetValue(i).ToString())));
                }
            }
            return rows;
        }

        private static void Sql(string sql, bool inDatabase = true)
        {
            using (var conn = Open(inDatabase))
                new MySqlCommand(sql, conn).ExecuteNonQuery();
        }

        private static MySqlConnection Open(bool inDatabase)
        {
            var conn = new MySqlConnection($"Server=localhost;User ID=root;Password=;Database={(inDatabase ? Database : "")}");
            conn.Open();
            return conn;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SOLMERA.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
