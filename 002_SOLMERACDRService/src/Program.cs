/*
 * Runs a console service that connects over TCP to a telephone switchboard, reads its text output
 * line by line and stores each recognised record in a MySQL database through MySqlConnector. Main
 * loads settings through ConfigReader, opens a Logger and tests the database, then loops:
 * ConnectToCentral opens the socket, sends the login and drains the first burst of output, and
 * ReadCDRRecords rebuilds whole lines from the stream and hands each to ProcessCDRLine.
 * ProcessCDRLine filters noise and sends each line to the emergency, wake-up, comma-separated or
 * column parser, each ending in a save method that first checks for an identical row. The socket,
 * stream and running flag are static fields shared by the main thread and the Ctrl+C handler, and
 * Disconnect is where they are closed and cleared.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLMERA.Common;

namespace SOLMERA.CDRService
{
    class Program
    {
        /// <summary>
        /// ConnectToCentral and Main query this reader on each use instead of caching values, so
        /// host, port, login and reconnect settings are looked up again through it every time they
        /// are needed.
        /// </summary>
        private static ConfigReader _config;
        private static Logger _logger;
        /// <summary>
        /// Created once in Main and kept only if its connection test passes; every save method asks
        /// it for a new connection per record and disposes that connection afterwards.
        /// </summary>
        private static DatabaseHelper _dbHelper;
        /// <summary>
        /// The client and its stream describe the current switchboard session: ConnectToCentral
        /// assigns both, Disconnect closes both and sets them to null, and the null check on the
        /// client is part of the read loop's exit condition.
        /// </summary>
        private static TcpClient _tcpClient;
        private static NetworkStream _stream;
        /// <summary>
        /// Cleared only by the Ctrl+C handler; the main loop, the reconnect wait and the read loop
        /// each test it, so a stop request takes effect at the next of those checks.
        /// </summary>
        private static bool _running = true;
        private static DateTime _connectionStartTime; // Bağlantı başlangıç zamanı
        /// <summary>
        /// False while ConnectToCentral is draining the switchboard's first output and set true
        /// just before reading starts; while it is false ProcessCDRLine drops every line it
        /// receives.
        /// </summary>
        private static bool _initialMessagesSkipped = false; // İlk mesajlar atlandı mı?

        /// <summary>
        /// Startup runs in a fixed order, config path, logger, database test, Ctrl+C handler, then
        /// the connect and read loop; a missing config file or a failed database test waits for a
        /// key press and returns before the switchboard is ever contacted.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("OBSABEX CDR Servisi Başlatılıyor...");
            Console.WriteLine("Durdurmak için Ctrl+C tuşlarına basın\n");

            // Config dosyasını yükle
            string configPath = GetConfigPath();
            // GetConfigPath returns a path even when neither candidate file exists, which is why
            // the existence test follows the construction of the reader.
            _config = new ConfigReader(configPath);

            // Config dosyası kontrolü
            if (!File.Exists(configPath))
            {
                Console.WriteLine($"HATA: Config dosyası bulunamadı: {configPath}");
                Console.WriteLine("Lütfen C:\\solmera\\config\\config.ini dosyasını oluşturun.");
                // ReadKey holds the console window open so the error can be read before Main
                // returns.
                Console.ReadKey();
                return;
            }

            // Logger başlat
            string logFolder = _config.Get("PATHS", "logs_folder", "C:\\solmera\\cdr_service\\logs");
            // A relative logs_folder value is resolved against the service's fixed base folder,
            // not the working directory, so a value of 'logs' becomes a logs subfolder of that
            // base.
            if (!Path.IsPathRooted(logFolder))
            {
                logFolder = Path.Combine("C:\\solmera\\cdr_service", logFolder);
            }
            // CreateDirectory does nothing when the folder already exists and creates any missing
            // parent folders otherwise, so the folder is present before Logger opens the file.
            Directory.CreateDirectory(logFolder);
            // The file name carries the start day as yyyyMMdd and is computed once, so a process
            // that runs past midnight keeps writing to the file named for the day it started.
            string logFile = Path.Combine(logFolder, $"cdr_reader_{DateTime.Now:yyyyMMdd}.log");
            _logger = new Logger(logFile);
            _logger.Info("CDR servisi başlatıldı");
            
            // Veritabanı bağlantısı
            try
            {
                // The database settings fall back to a local server on port 3306; the connection
                // is tested once here, and a false result or any exception from the constructor or
                // the test ends the program.
                _dbHelper = new DatabaseHelper(
                    _config.Get("DATABASE", "db_host", "localhost"),
                    _config.GetInt("DATABASE", "db_port", 3306),
                    _config.Get("DATABASE", "db_name", "ses_kayit_db"),
                    _config.Get("DATABASE", "db_username", "root"),
                    _config.Get("DATABASE", "db_password", ""),
                    _logger
                );
                
                // From here on _logger is set, so failures are written to the log file rather than
                // only to the console.
                if (!_dbHelper.TestConnection())
                {
                    _logger.Error("Veritabanı bağlantısı başarısız!");
                    Console.ReadKey();
                    return;
                }
                _logger.Info("Veritabanı bağlantısı başarılı");
            }
            catch (Exception ex)
            {
                _logger.Error("Veritabanı bağlantı hatası", ex);
                Console.ReadKey();
                return;
            }

            // Ctrl+C kontrolü
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps the process alive, so control returns to the main loop,
                // which then logs the stop. Disconnect runs on the handler's thread and closes the
                // socket, so a Read in progress in ReadCDRRecords ends with an exception and that
                // loop exits instead of waiting for more data.
                e.Cancel = true;
                _running = false;
                _logger.Info("Servis durduruluyor...");
                Disconnect();
            };

            // Ana döngü - Santrala bağlan ve CDR oku
            int reconnectInterval = _config.GetInt("SETTINGS", "reconnect_interval", 30);
            // The interval is in seconds with a default of 30, and it is applied after every pass
            // of the loop, whether the pass failed to connect, lost the link or threw.
            _logger.Info($"Yeniden bağlanma aralığı: {reconnectInterval} saniye");

            // Each pass is one session: connect, read until the link drops or an error ends the
            // read loop, then wait and try again. Exceptions from either call are logged here, so
            // a failed session does not end the service.
            while (_running)
            {
                try
                {
                    if (ConnectToCentral())
                    {
                        ReadCDRRecords();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("CDR okuma hatası", ex);
                }

                if (_running)
                {
                    _logger.Info($"{reconnectInterval} saniye sonra yeniden bağlanılacak...");
                    // The wait is cut into one-second sleeps so that Ctrl+C ends it within about a
                    // second; an interval of 30 means up to 30 sleeps, and zero or a negative
                    // interval skips the wait.
                    for (int i = 0; i < reconnectInterval && _running; i++)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }

            // Reached only after _running turns false; Disconnect checks each field for null, so
            // it still works when the Ctrl+C handler has already closed and cleared them.
            Disconnect();
            _logger.Info("CDR servisi durduruldu");
        }

        /// <summary>
        /// Prefers the shared config folder, then a config.ini beside the executable, and returns
        /// the first path again when neither exists, so Main's error message names the preferred
        /// location.
        /// </summary>
        private static string GetConfigPath()
        {
            // Önce C:\solmera\config\ klasörünü kontrol et
            string solmeraPath = @"C:\solmera\config\config.ini";
            if (File.Exists(solmeraPath))
                return solmeraPath;

            // Eski yol (geriye dönük uyumluluk için)
            string oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
            if (File.Exists(oldPath))
                return oldPath;

            // Varsayılan olarak C:\solmera\config\ kullan
            return solmeraPath;
        }

        /// <summary>
        /// Returns true only after the socket is open, the login lines are written and the first
        /// burst of output has been discarded. Any exception is logged, the partial connection is
        /// closed through Disconnect and false is returned, which makes Main wait and retry.
        /// </summary>
        private static bool ConnectToCentral()
        {
            string host = _config.Get("CENTRAL", "telnet_host", "");
            int port = _config.GetInt("CENTRAL", "telnet_port", 23);
            string username = _config.Get("CENTRAL", "telnet_username", "");
            string password = _config.Get("CENTRAL", "telnet_password", "");

            // An empty host means the switchboard is not configured; the method returns false
            // without touching the network, and Main then waits and retries each interval, logging
            // this warning every time.
            if (string.IsNullOrEmpty(host))
            {
                _logger.Warning("Santral bağlantı ayarları eksik!");
                return false;
            }

            try
            {
                _logger.Info($"Santrale bağlanılıyor: {host}:{port}");
                // Connect blocks until the socket connects or fails; a refused or unreachable host
                // throws into the catch below.
                _tcpClient = new TcpClient();
                _tcpClient.Connect(host, port);
                _stream = _tcpClient.GetStream();

                _logger.Info("Telnet bağlantısı başarılı");

                // Login gönder
                if (!string.IsNullOrEmpty(username))
                {
                    // The login is sent without reading any prompt: after a half-second pause the
                    // username is written, then after another pause the password, each followed by
                    // a pause. With no username nothing is sent, and a password without a username
                    // is never written.
                    System.Threading.Thread.Sleep(500);
                    SendCommand(username);
                    System.Threading.Thread.Sleep(500);
                    
                    if (!string.IsNullOrEmpty(password))
                    {
                        SendCommand(password);
                        System.Threading.Thread.Sleep(500);
                    }
                }

                _logger.Info("Santral bağlantısı tamamlandı");
                
                // Bağlantı başlangıç zamanını kaydet (ilk mesajlar için)
                _connectionStartTime = DateTime.Now;
                _initialMessagesSkipped = false;
                
                // İlk 2 saniye gelen mesajları atla (bunlar genelde sistem mesajları)
                System.Threading.Thread.Sleep(2000);
                // After a two-second pause everything already buffered is read in 4096-byte chunks
                // into a throwaway array until DataAvailable is false; output that arrives after
                // this point, even part of a line, becomes the start of the line buffer in
                // ReadCDRRecords.
                while (_stream.DataAvailable)
                    _stream.Read(new byte[4096], 0, 4096);
                // The flag must be true before ReadCDRRecords runs, because ProcessCDRLine drops
                // every line while it is false.
                _initialMessagesSkipped = true;
                _logger.Info("İlk sistem mesajları atlandı, CDR kayıtları işlenmeye başlanıyor...");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Santral bağlantı hatası: {ex.Message}", ex);
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Writes one line to the switchboard with CRLF appended, encoded as ASCII so any character
        /// outside that range is sent as a question mark; when there is no stream or it cannot be
        /// written, the call does nothing.
        /// </summary>
        private static void SendCommand(string command)
        {
            if (_stream != null && _stream.CanWrite)
            {
                // The terminator is added here, so callers pass bare text without a line ending.
                byte[] data = Encoding.ASCII.GetBytes(command + "\r\n");
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
            }
        }

        /// <summary>
        /// Reads until the peer closes, an exception occurs, Disconnect clears the client or
        /// _running turns false, turning raw chunks into complete lines and passing each to
        /// ProcessCDRLine in the order received. Lines are handled synchronously, so parsing and
        /// database writes delay the next read.
        /// </summary>
        private static void ReadCDRRecords()
        {
            byte[] buffer = new byte[4096];
            // Holds the unfinished end of the previous chunk between reads; it belongs to this
            // call only, so a partial line still pending when the session ends is discarded.
            StringBuilder receivedData = new StringBuilder();

            _logger.Info("CDR kayıtları okunuyor...");

            // TcpClient.Connected only reflects the last I/O, so a drop is noticed by a read: a
            // socket that polls readable with no data available has been closed by the switchboard.
            while (_running && _tcpClient != null && _tcpClient.Connected)
            {
                try
                {
                    // Veri varsa oku
                    if (_stream.DataAvailable || _tcpClient.Client.Poll(0, SelectMode.SelectRead))
                    {
                        // Read is reached only when data is buffered or Poll reports the socket
                        // readable; a return of 0 then means the switchboard closed the
                        // connection.
                        int bytesRead = _stream.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            // ASCII decoding maps each byte to exactly one character, so a chunk
                            // boundary never splits a character; bytes above 127 come out as
                            // question marks.
                            string data = Encoding.ASCII.GetString(buffer, 0, bytesRead);
                            receivedData.Append(data);

                            // Satırları işle
                            string received = receivedData.ToString();
                            // Windows ve Unix line ending'leri her ikisini de kontrol et
                            string[] lines = received.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                            // The builder is emptied once the text is split, and at most the last
                            // piece is put back. For 'A\r\nB' the split gives 'A' and 'B', the
                            // text does not end in a newline, so 'B' is kept and only 'A' is
                            // processed; for 'A\r\n' it gives 'A' and an empty string, nothing is
                            // kept, and 'A' is processed.
                            receivedData.Clear();

                            // Tamamlanmamış satırı sakla (son satır tamamlanmamış olabilir)
                            if (!received.EndsWith("\n") && lines.Length > 0)
                            {
                                // Only the unfinished tail is carried over, a trailing CR whose LF
                                // is still to come included. It is prepended to the next chunk, so a
                                // record split across two reads is parsed once as a whole line.
                                receivedData.Append(lines[lines.Length - 1]);
                            }

                            // Tamamlanmış satırları işle (son satır hariç, çünkü tamamlanmamış olabilir)
                            for (int i = 0; i < lines.Length - 1; i++)
                            {
                                // Every element except the last is a finished line; when the text
                                // ended in a newline the last element is an empty string, so
                                // leaving it out loses nothing.
                                ProcessCDRLine(lines[i]);
                            }
                        }
                        else
                        {
                            // Santral bağlantıyı kapattı
                            break;
                        }
                    }
                    else
                    {
                        // Veri yoksa kısa bekleme
                        System.Threading.Thread.Sleep(100);
                    }
                }
                catch (Exception ex)
                {
                    // Any read or socket error ends only this session; Main logs the pause and
                    // decides whether to reconnect.
                    _logger.Error($"CDR okuma hatası: {ex.Message}", ex);
                    break;
                }
            }

            _logger.Info("CDR okuma döngüsü sonlandı");
        }

        /// <summary>
        /// Chooses the handler for a line in a fixed order: blank, early output, system message,
        /// emergency, wake-up, comma-separated, then the column formats. The first match wins, so a
        /// line containing both EMERGENZA and WAKEUP goes to the emergency parser, and a line
        /// caught by the system-message filter reaches no parser at all.
        /// </summary>
        private static void ProcessCDRLine(string line)
        {
            // Blank lines, including the empty strings that appear between two consecutive line
            // breaks, are dropped before any other test.
            if (string.IsNullOrWhiteSpace(line))
                return;

            // Santral'ın gönderdiği sistem mesajlarını atla
            if (!_initialMessagesSkipped)
            {
                _logger.Debug($"[SKIP] İlk mesaj atlanıyor: {line}");
                return; // Bağlantı sonrası ilk 2 saniye mesajları atla
            }

            // Sistem mesajlarını kontrol et ve atla
            if (IsSystemMessage(line))
            {
                _logger.Debug($"[SKIP] Sistem mesajı atlanıyor: {line}");
                return;
            }

            _logger.Debug($"[PARSE] İşleniyor: {line}");

                // Exceptions from any of the parsers below are caught here and logged as warnings
                // with the raw line, so one bad line does not stop the read loop.
                try
                {
                    // Acil çağrı formatı kontrolü
                    if (IsEmergencyCallFormat(line))
                    {
                        ProcessEmergencyCallFormat(line);
                        return;
                    }
                
                // Wake-up (uyandırma) formatı kontrolü
                if (IsWakeupFormat(line))
                {
                    ProcessWakeupFormat(line);
                    return;
                }

                // Virgüllü format: tarih,arayan,aranan,tip,durum,süre
                if (line.Contains(","))
                {
                    // A comma line is read as date, caller, called number, type, status and
                    // seconds in that order, and fields after the sixth are ignored; with fewer
                    // than six fields the line falls through to the column parser instead.
                    string[] parts = line.Split(',');
                    if (parts.Length >= 6)
                    {
                        DateTime callDate;
                        
                        // TryParse follows the current culture's date rules, and an unparseable
                        // date is replaced by the processing time rather than rejecting the line.
                        if (!DateTime.TryParse(parts[0].Trim(), out callDate))
                        {
                            callDate = DateTime.Now;
                        }

                        string callerNum = parts[1].Trim();
                        string calledNum = parts[2].Trim();
                        string callType = parts[3].Trim();
                        string callStatus = parts[4].Trim();
                        int duration = 0;
                        // A non-numeric duration leaves 0; type and status are stored exactly as
                        // given, and subscriber and trunk are not passed, so they are saved as
                        // NULL.
                        int.TryParse(parts[5].Trim(), out duration);

                        // Veritabanına kaydet
                        SaveCDRToDatabase(callDate, callerNum, calledNum, callType, callStatus, duration);
                        return; // Virgül formatını işledik, Santral formatını deneme
                    }
                }

                // Santral'ın kendi formatını işle
                ProcessCentralCDRFormat(line);
                
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"CDR satırı işlenemedi: {line} - Hata: {ex.Message}", ex);
                    }
        }

        /// <summary>
        /// Returns true for lines that look like connection messages rather than call records. The
        /// keyword tests are plain substring checks on the lower-cased line, so a keyword matches
        /// anywhere, also inside a longer word, and any such line is dropped before the emergency
        /// and wake-up checks run.
        /// </summary>
        private static bool IsSystemMessage(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return true;

            string lineLower = line.ToLower();

            // IP adresi ve port mesajlarını atla
            if (lineLower.Contains("ip") || lineLower.Contains("port") || 
                lineLower.Contains("connected") || lineLower.Contains("connection") ||
                lineLower.Contains("server") || lineLower.Contains("client") ||
                lineLower.Contains("address") || lineLower.Contains("version") ||
                lineLower.Contains("welcome") || lineLower.Contains("login") ||
                lineLower.Contains("password") || lineLower.Contains("authentication") ||
                lineLower.Contains("ready") || lineLower.Contains("listening"))
            {
                return true;
            }

            // IP adresi formatında mı? (örn: 192.168.1.2 veya 192.168.1.2:23)
            // Sadece IP adresi ve port numarası içeren satırlar sistem mesajı
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b"))
            {
                // Bu satır sadece IP adresi ve port numarası içeriyorsa atla
                if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(\s*:\s*\d+)?\s*$"))
                {
                    // The first pattern only detects four dot-separated groups of one to three
                    // digits somewhere in the line; the line is dropped only when it consists of
                    // nothing but such a group, optionally followed by a colon and a port number.
                    // An address inside longer text is kept.
                    return true;
                }
            }

            // Port numarası formatında mı? (örn: port 23 veya port:23)
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*port\s*:?\s*\d+\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parçaların formatını tespit eder
        /// </summary>
        private static string DetectFormatType(string[] parts)
        {
            // Classifies column parts by their last fields and their first field, trying format3,
            // format4, format2 and format1 in that order and defaulting to format1; it returns
            // null only for fewer than six parts. Here trunk is simply the last part and
            // secondLast the one before it when there are seven or more parts, otherwise the same
            // last part. The first field counts as an original number only when it parses as an
            // int above 1000.
            if (parts.Length < 6)
                return null;
            
            // Son parça ve (7 veya daha fazla parça varsa) sondan ikinci parça
            string trunk = parts[parts.Length - 1].Trim();
            string secondLast = parts.Length >= 7 ? parts[parts.Length - 2].Trim() : trunk;
            
            // Son veya sondan ikinci parça T ile başlıyorsa, format 3 kontrolü yap
            if ((!string.IsNullOrEmpty(trunk) && trunk.StartsWith("T", StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(secondLast) && secondLast.StartsWith("T", StringComparison.OrdinalIgnoreCase)))
            {
                // Example: '1234', '201', '12', '00:01:30', a date, '22:40', 'T219' ends in T, has
                // seven parts and starts with 1234, so it is format3; with eight parts and a first
                // field of 201 neither condition holds and the checks below continue.
                if (parts.Length >= 7)
                {
                    // Orijinal arayan var mı kontrol et - parts[0] sayı ve 1000'den büyükse
                    int firstPart;
                    // A first field too large for int, such as an eleven-digit number, fails
                    // TryParse and is treated as no original number.
                    bool hasOriginalCaller = int.TryParse(parts[0].Trim(), out firstPart) && firstPart > 1000;
                    if (hasOriginalCaller)
                    {
                        // Orijinal arayan var: format 3
                        return "format3";
                    }
                    else if (parts.Length == 7)
                    {
                        // 7 parça ve orijinal arayan yok: format 3
                        return "format3";
                    }
                }
            }
            
            // Format 4: Orijinal telefon no + ... + yön (parts[6], O225, I225 vb.)
            int firstPartFormat4;
            if (parts.Length >= 7 && int.TryParse(parts[0].Trim(), out firstPartFormat4) && firstPartFormat4 > 1000)
            {
                string yonPart = parts[6].Trim();
                if (!string.IsNullOrEmpty(yonPart))
                {
                    var yonMatch = System.Text.RegularExpressions.Regex.Match(yonPart, @"^([OIi]\d+)");
                    if (yonMatch.Success)
                    {
                        string yonFormat = yonMatch.Groups[1].Value;
                        if (yonFormat.StartsWith("O", StringComparison.OrdinalIgnoreCase) || yonFormat.StartsWith("I", StringComparison.OrdinalIgnoreCase))
                        {
                            // Talep/Yön formatı bulundu, format 4
                            return "format4";
                        }
                    }
                    else if (yonPart.StartsWith("O", StringComparison.OrdinalIgnoreCase) || yonPart.StartsWith("I", StringComparison.OrdinalIgnoreCase))
                    {
                        // Sadece O, I ile başlayan, format 4
                        return "format4";
                    }
                }
            }
            
            // Format 2: son veya sondan ikinci parça E ile başlıyor (E5067)
            if ((!string.IsNullOrEmpty(trunk) && trunk.StartsWith("E", StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(secondLast) && secondLast.StartsWith("E", StringComparison.OrdinalIgnoreCase)))
            {
                // An E at the end, or second from the end when there are seven or more parts,
                // selects format2 whatever the count, e.g. '5067', '201', '00:00:10', a date,
                // '22:40', 'E5067'.
                return "format2";
            }
            
            // Format 1: son veya sondan ikinci parça O, I veya R ile başlıyor
            bool hasDirectionIndicator =
                (!string.IsNullOrEmpty(trunk) &&
                 (trunk.StartsWith("O", StringComparison.OrdinalIgnoreCase) || 
                  trunk.StartsWith("I", StringComparison.OrdinalIgnoreCase) || 
                  trunk.StartsWith("R", StringComparison.OrdinalIgnoreCase))) ||
                (!string.IsNullOrEmpty(secondLast) &&
                 (secondLast.StartsWith("O", StringComparison.OrdinalIgnoreCase) || 
                  secondLast.StartsWith("I", StringComparison.OrdinalIgnoreCase) || 
                  secondLast.StartsWith("R", StringComparison.OrdinalIgnoreCase)));
            
            // Format 1 kontrolü
            if (hasDirectionIndicator)
            {
                if (parts.Length == 6)
                {
                    return "format1";
                }
                else if (parts.Length == 7)
                {
                    // İlk parça 1000'den büyük bir sayı değilse format 1
                    int firstPart;
                    if (!int.TryParse(parts[0].Trim(), out firstPart) || firstPart <= 1000)
                    {
                        return "format1";
                    }
                }
            }
            
            // 6 parça ve ilk parça 1000'den büyük bir sayı ise format 2
            int lastPartInt2;
            // Six parts led by a number above 1000 but without a recognised tail letter are
            // treated as format2; everything else falls to format1 and is then judged by format1's
            // field rules in IsValidCDRFormat.
            if (parts.Length == 6 && int.TryParse(parts[0].Trim(), out lastPartInt2) && lastPartInt2 > 1000)
            {
                return "format2";
            }
            
            // Default: Format 1
            return "format1";
        }

        /// <summary>
        /// Checks that a line splits into the columns its detected format needs, each field's shape
        /// tested by a regex, and returns false rather than throwing, so ProcessCentralCDRFormat
        /// can skip non-record lines quietly. The splitting and detection here must match
        /// ProcessCentralCDRFormat, because the parser reads the fields by the same indices this
        /// method validates.
        /// </summary>
        private static bool IsValidCDRFormat(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return false;

            // Boşluklarla ayrılmış parçaları kontrol et
            string[] parts = System.Text.RegularExpressions.Regex.Split(line.Trim(), @"\s{2,}");
            // Columns are split on runs of two or more whitespace characters first, and on single
            // spaces when that gives fewer than five pieces. '201  12  00:02:00 ...' keeps each
            // column whole, while '201 12 00:02:00 ...' gives one piece on the first try and is
            // split again; a column that contains a single space is broken apart by the second
            // split.
            if (parts.Length < 5)
            {
                // Tek boşlukla da ayrılmış olabilir
                parts = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }

            if (parts.Length < 6)
                return false;

            // Format tipini belirle - Önce format'ı belirle
            string formatType = DetectFormatType(parts);
            if (formatType == null)
                return false;
            
            // Format tipine göre parçaları kontrol et
            if (formatType == "format4")
            {
                if (parts.Length < 7)
                    return false;
                
                // Orijinal telefon no kontrolü (sayı olmalı)
                var part0FirstCheck = parts[0].Trim();
                if (!System.Text.RegularExpressions.Regex.IsMatch(part0FirstCheck, @"^\d+$"))
                    return false;
                
                // Dahili abone kontrolü (boş olmamalı)
                string part1Check = parts[1].Trim();
                if (string.IsNullOrEmpty(part1Check))
                    return false;
                
                // Dış hat kontrolü (sayı olmalı)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[2].Trim(), @"^\d+$"))
                    return false;
                
                // Süre kontrolü (HH:MM:SS)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[3].Trim(), @"^\d{2}:\d{2}:\d{2}$"))
                    return false;
                
                // Tarih kontrolü (DD/MM/YY)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[4].Trim(), @"^\d{2}/\d{2}/\d{2}$"))
                    return false;
                
                // Saat kontrolü (HH:MM)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[5].Trim(), @"^\d{2}:\d{2}$"))
                    return false;
                
                if (parts.Length < 7)
                    return false; // En az 7 parça olmalı (yön dahil)
                
                // Format 4 için: parts[6] yön olmalı, O/I ile başlamalı
                int yonPartIndex = 6;
                string yonPart = parts[yonPartIndex].Trim();
                if (string.IsNullOrEmpty(yonPart))
                    return false;
                
                // parts[6]'dan O/I çıkar - O153, O234, I225 gibi formatlar için
                var yonMatch = System.Text.RegularExpressions.Regex.Match(yonPart, @"^([OIi]\d+)");
                // The pattern is anchored only at the start, so a seventh field such as 'O234X'
                // passes with 'O234' captured.
                if (!yonMatch.Success)
                    return false;
                string direction = yonMatch.Groups[1].Value;
                if (string.IsNullOrEmpty(direction) || 
                    (!direction.StartsWith("O", StringComparison.OrdinalIgnoreCase) && 
                     !direction.StartsWith("I", StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            else if (formatType == "format3")
            {
                // Format3 applies the same rules as format4 to the first six fields, but the
                // seventh must be a T followed only by digits, such as 'T219', with nothing after
                // it.
                if (parts.Length < 7)
                    return false;
                
                // Orijinal arayan kontrolü (sayı olmalı)
                string origCaller = parts[0].Trim();
                if (!System.Text.RegularExpressions.Regex.IsMatch(origCaller, @"^\d+$"))
                    return false;
                
                // Dahili abone kontrolü (boş olmamalı)
                string dahiliAbonePart = parts[1].Trim();
                if (string.IsNullOrEmpty(dahiliAbonePart))
                    return false;
                
                // Dış hat kontrolü (sayı olmalı)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[2].Trim(), @"^\d+$"))
                    return false;
                
                // Süre kontrolü (HH:MM:SS)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[3].Trim(), @"^\d{2}:\d{2}:\d{2}$"))
                    return false;
                
                // Tarih kontrolü (DD/MM/YY)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[4].Trim(), @"^\d{2}/\d{2}/\d{2}$"))
                    return false;
                
                // Saat kontrolü (HH:MM)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[5].Trim(), @"^\d{2}:\d{2}$"))
                    return false;
                
                // Trunk kontrolü (T219 formatında olmalı)
                string trunkCheck = parts[6].Trim();
                if (string.IsNullOrEmpty(trunkCheck))
                    return false;
                if (!System.Text.RegularExpressions.Regex.IsMatch(trunkCheck, @"^[Tt]\d+$"))
                    return false;
            }
            else if (formatType == "format2")
            {
                // - Arayan - sayı olmalı
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[0].Trim(), @"^\d+$"))
                    return false;
                
                // - Dahili abone - boş olmamalı
                if (string.IsNullOrEmpty(parts[1].Trim()))
                    return false;
                
                // - Süre (HH:MM:SS)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[2].Trim(), @"^\d{2}:\d{2}:\d{2}$"))
                    return false;
                
                // - Tarih (DD/MM/YY)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[3].Trim(), @"^\d{2}/\d{2}/\d{2}$"))
                    return false;
                
                // - Saat (HH:MM)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[4].Trim(), @"^\d{2}:\d{2}$"))
                    return false;
                
                // - Son parça E ile başlamalı
                string lastPart = parts[5].Trim();
                // Format2 has no outside-line column, so duration, date and time sit one position
                // earlier than in format1, and the sixth field must be an E followed only by
                // digits; in a seven-part line detected through its second-last field, that sixth
                // field is the one tested.
                if (string.IsNullOrEmpty(lastPart))
                    return false;
                if (!System.Text.RegularExpressions.Regex.IsMatch(lastPart, @"^[Ee]\d+$"))
                    return false;
            }
            else
            {
                // Format 1: Abone + Dış hat + Süre + Tarih + Saat + Yön/Talep
                
                // İlk parça kontrolü (abone numarası)
                // Sayı, alfanumerik veya sadece harf olabilir
                string firstPart = parts[0].Trim();
                // Format1's first field may be digits, letters or a mix of both but nothing else,
                // so a field containing a slash, dash or dot fails.
                if (string.IsNullOrEmpty(firstPart))
                    return false;
                if (!System.Text.RegularExpressions.Regex.IsMatch(firstPart, @"^\d+$") && 
                    !System.Text.RegularExpressions.Regex.IsMatch(firstPart, @"^[A-Za-z]+$") && 
                    !System.Text.RegularExpressions.Regex.IsMatch(firstPart, @"^[A-Za-z0-9]+$"))
                    return false;
                
                // Dış hat kontrolü (sayı olmalı)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[1].Trim(), @"^\d+$"))
                    return false;
                
                // Süre kontrolü (HH:MM:SS)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[2].Trim(), @"^\d{2}:\d{2}:\d{2}$"))
                    return false;
                
                // Tarih kontrolü (DD/MM/YY)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[3].Trim(), @"^\d{2}/\d{2}/\d{2}$"))
                    return false;
                
                // Saat kontrolü (HH:MM)
                if (!System.Text.RegularExpressions.Regex.IsMatch(parts[4].Trim(), @"^\d{2}:\d{2}$"))
                    return false;
                
                // 6. parça kontrolü - Yön belirleyen (O243, I226, R25 gibi) - zorunlu
                string lastPart = parts[5].Trim();
                if (string.IsNullOrEmpty(lastPart))
                    return false;
                // O, I, R ile başlayan sayı formatı (O243, I226, R25 gibi) veya sadece sayı olabilir
                if (!System.Text.RegularExpressions.Regex.IsMatch(lastPart, @"^[OIRoir]\d+$") && 
                    !System.Text.RegularExpressions.Regex.IsMatch(lastPart, @"^\d+$"))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a validated column line into caller, called number, type, status, duration,
        /// subscriber and trunk, then saves it. Field positions depend on the format: format3 and
        /// format4 skip the leading original number, format2 has no trunk column, and format1
        /// starts with the subscriber.
        /// </summary>
        private static void ProcessCentralCDRFormat(string line)
        {
            try
            {
                // Format kontrolü - geçerli bir CDR satırı mı?
                if (!IsValidCDRFormat(line))
                {
                    _logger.Debug($"[SKIP] Geçersiz CDR formatı: {line}");
                    return; // Geçersiz format, sessizce atla
                }

                // Boşluklarla ayrılmış parçaları al (birden fazla boşluk varsa da işle)
                string[] parts = System.Text.RegularExpressions.Regex.Split(line.Trim(), @"\s{2,}");
                // Uses the same two-stage split as IsValidCDRFormat, so the indices below address
                // exactly the fields that validation just checked.
                if (parts.Length < 5)
                {
                    // Tek boşlukla da ayrılmış olabilir
                    parts = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }

                _logger.Debug($"[PARSE] {parts.Length} parça bulundu");
                for (int i = 0; i < parts.Length; i++)
                {
                    _logger.Debug($"  [{i}] '{parts[i]}'");
                }

                if (parts.Length >= 6)
                {
                    // Format tipini algıla
                    string formatType = DetectFormatType(parts);
                    // Detection runs again on the same parts and so returns the type that passed
                    // validation.
                    _logger.Debug($"[PARSE] Format tipi algılandı: {formatType}");
                    
                    string subscriber, trunk, dateStr, timeStr, duration, typeStatus;
                    
                    // Format 3: Orijinal + dahili abone + dış hat + süre + tarih + saat + trunk (T219)
                    if (formatType == "format3")
                    {
                        if (parts.Length < 7)
                        {
                            _logger.Warning($"[PARSE] Format 3 için yeterli parça yok (en az 7 gerekli, {parts.Length} bulundu): {line}");
                            return;
                        }
                        
                        subscriber = parts[1].Trim();
                        trunk = parts[2].Trim();
                        duration = parts[3].Trim();
                        dateStr = parts[4].Trim();
                        timeStr = parts[5].Trim();
                        // The whole 'T219' value is kept here; the T is removed later when the
                        // called number is derived.
                        typeStatus = parts[6].Trim(); // T219
                    }
                    // Format 4: Orijinal telefon no + dahili abone + dış hat + süre + tarih + saat + yön/talep
                    else if (formatType == "format4")
                    {
                        if (parts.Length < 7)
                        {
                            _logger.Warning($"[PARSE] Format 4 için yeterli parça yok (en az 7 gerekli, {parts.Length} bulundu): {line}");
                            return;
                        }
                        
                        subscriber = parts[1].Trim(); // Dahili abone
                        trunk = parts[2].Trim(); // Dış hat
                        duration = parts[3].Trim(); // Süre
                        dateStr = parts[4].Trim(); // Tarih
                        timeStr = parts[5].Trim(); // Saat
                        
                        // Yön/Talep parts[6]'dan alınır (O234, I225 vb.)
                        string yonPart = parts[6].Trim();
                        // The pattern captures a leading letter and its digits, so 'O234' gives
                        // 'O234'; when nothing matches, the first space-separated word of the
                        // seventh field is used instead, and the direction step below then treats
                        // it as outgoing.
                        var yonMatch = System.Text.RegularExpressions.Regex.Match(yonPart, @"^([OITIEit]\d+)");
                        if (yonMatch.Success)
                        {
                            typeStatus = yonMatch.Groups[1].Value;
                        }
                        else
                        {
                            // Eşleşme yoksa ilk kelimeyi al
                            string[] yonTokens = yonPart.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            typeStatus = yonTokens.Length > 0 ? yonTokens[0].Trim() : yonPart;
                        }
                    }
                    // Format 2: arayan + dahili abone + süre + tarih + saat + E+Trunk
                    else if (formatType == "format2")
                    {
                        subscriber = parts[1].Trim(); // Dahili abone
                        // Format2 stores an empty string for the trunk, which is saved as an empty
                        // value rather than NULL.
                        trunk = ""; // Format 2'de dış hat yok
                        duration = parts[2].Trim(); // Süre
                        dateStr = parts[3].Trim(); // Tarih
                        timeStr = parts[4].Trim(); // Saat
                        typeStatus = parts[5].Trim(); // E5067
                    }
                    // Format 1: Diğer tüm format 1 varyasyonları
                    else
                    {
                        // Alanlar: Abone + Dış hat + Süre + Tarih + Saat + Yön/Talep
                        subscriber = parts[0].Trim();
                        trunk = parts[1].Trim(); // Dış hat
                        duration = parts[2].Trim(); // Süre
                        dateStr = parts[3].Trim(); // Tarih
                        timeStr = parts[4].Trim(); // Saat
                        typeStatus = parts[5].Trim(); // Yön/Talep (O, I, R, vb.)
                    }

                    // Tarih ve saati birleştir
                    DateTime callDate = DateTime.Now;
                    // The date is split on slashes into day, month and year in that order and the
                    // time on a colon into hour and minute, with seconds always zero; a year under
                    // 100 gets 2000 added. An impossible value such as month 13 makes the DateTime
                    // constructor throw, which is caught here and leaves the processing time in
                    // place.
                    if (!string.IsNullOrEmpty(dateStr) && !string.IsNullOrEmpty(timeStr))
                    {
                        try
                        {
                            // Tarih formatı: DD/MM/YY veya DD/MM/YYYY
                            string[] dateParts = dateStr.Split('/');
                            if (dateParts.Length == 3)
                            {
                                int day = int.Parse(dateParts[0]);
                                int month = int.Parse(dateParts[1]);
                                int year = int.Parse(dateParts[2]);
                                
                                // 2 haneli yıl ise 2000 ekle
                                if (year < 100)
                                    year += 2000;
                                
                                // Saat formatı: HH:MM
                                string[] timeParts = timeStr.Split(':');
                                int hour = 0, minute = 0;
                                // A time without exactly one colon leaves hour and minute at zero,
                                // so the call is dated midnight of the parsed day.
                                if (timeParts.Length == 2)
                                {
                                    hour = int.Parse(timeParts[0]);
                                    minute = int.Parse(timeParts[1]);
                                }
                                
                                callDate = new DateTime(year, month, day, hour, minute, 0);
                                _logger.Debug($"[PARSE] Tarih parse edildi: {callDate}");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning($"[PARSE] Tarih parse hatası: {ex.Message}, varsayılan tarih kullanılıyor: {callDate}");
                        }
                    }
                    else
                    {
                        _logger.Warning($"[PARSE] Tarih veya saat bilgisi eksik, varsayılan tarih kullanılıyor: {callDate}");
                    }

                    // Yön/Talep belirleme
                    string callerNum = "";
                    string calledNum = "";
                    // When typeStatus is empty these defaults are saved as they are: empty caller
                    // and called numbers and type 'unknown'.
                    string callType = "unknown";
                    
                    if (!string.IsNullOrEmpty(typeStatus))
                    {
                        // Format 4: O234 = Giden, I225 = Gelen
                        if (formatType == "format4")
                        {
                            if (typeStatus.StartsWith("O", StringComparison.OrdinalIgnoreCase))
                            {
                                // Dahili abone → O'dan sonraki numara
                                callerNum = subscriber;
                                calledNum = typeStatus.Substring(1).Trim();
                                callType = "outgoing";
                            }
                            else if (typeStatus.StartsWith("I", StringComparison.OrdinalIgnoreCase))
                            {
                                // I'dan sonraki numara → Dahili abone
                                callerNum = typeStatus.Substring(1).Trim();
                                calledNum = subscriber;
                                callType = "incoming";
                            }
                            else
                            {
                                // Yön/Talep formatında değilse outgoing olarak işle
                                callerNum = subscriber;
                                calledNum = typeStatus.Trim();
                                callType = "outgoing";
                            }
                        }
                        // Format 3: T219 formatı - T'den sonra numara
                        else if (formatType == "format3")
                        {
                            // Every format3 record is typed 'transfer', with the extension as
                            // caller and the digits after T as the called number, so 'T219' gives
                            // 219.
                            if (typeStatus.StartsWith("T", StringComparison.OrdinalIgnoreCase))
                            {
                                // Dahili abone → T'den sonraki numara
                                callerNum = subscriber;
                                calledNum = typeStatus.Substring(1).Trim();
                                callType = "transfer";
                            }
                            else
                            {
                                callerNum = subscriber;
                                calledNum = typeStatus.Trim();
                                callType = "transfer";
                            }
                        }
                        // Format 2: E5067, E5047 formatı - E'den sonra numara
                        else if (formatType == "format2")
                        {
                            // Every format2 record is typed 'Dahili', with the extension as caller
                            // and the digits after E as the called number, so 'E5067' gives 5067.
                            if (typeStatus.StartsWith("E", StringComparison.OrdinalIgnoreCase))
                            {
                                // Dahili abone → E'den sonraki numara
                                callerNum = subscriber;
                                calledNum = typeStatus.Substring(1).Trim();
                                callType = "Dahili";
                            }
                            else
                            {
                                callerNum = subscriber;
                                calledNum = typeStatus.Trim();
                                callType = "Dahili";
                            }
                        }
                        // Format 1: O (Giden), I (Gelen), R (Ring - çalan, konuşmayan)
                        else if (typeStatus.StartsWith("O", StringComparison.OrdinalIgnoreCase))
                        {
                            // O = Giden: Dahili abone → Dışarı
                            callerNum = subscriber;
                            // Format1 outgoing: subscriber 201 with 'O555' is saved as caller 201,
                            // called 555.
                            calledNum = typeStatus.Substring(1).Trim(); // O'dan sonra telefon numarasını çıkar
                            callType = "outgoing";
                        }
                        else if (typeStatus.StartsWith("I", StringComparison.OrdinalIgnoreCase))
                        {
                            // I = Gelen: Dışarı → Dahili abone
                            callerNum = typeStatus.Substring(1).Trim(); // I'dan sonra telefon numarasını çıkar
                            calledNum = subscriber;
                            callType = "incoming";
                        }
                        else if (typeStatus.StartsWith("R", StringComparison.OrdinalIgnoreCase))
                        {
                            // R = Ring: Dahili abone R'den sonraki numarayı çaldırıyor
                            callerNum = subscriber;
                            // R rows keep the extension as caller and the digits after R as the
                            // called number, and are typed 'ring'.
                            calledNum = typeStatus.Substring(1).Trim(); // R'den sonra telefon numarasını çıkar
                            callType = "ring";
                        }
                        else
                        {
                            // Varsayılan olarak outgoing
                            callerNum = subscriber;
                            // A sixth field of bare digits, which validation allows for format1,
                            // lands here and is stored whole as the called number with type
                            // outgoing.
                            calledNum = typeStatus.Trim();
                            callType = "outgoing";
                        }
                    }

                    // Süre: "0:01" -> saniye (120 saniye için "2:00")
                    int durationSeconds = 0;
                    // Durations with two colons are read as H:M:S and with one colon as M:S:
                    // '00:02:00' gives 0*3600 + 2*60 + 0 = 120 and '5:35' gives 5*60 + 35 = 335,
                    // while text without a colon is read as whole seconds. A parse failure, or any
                    // other number of colons, leaves 0.
                    if (!string.IsNullOrEmpty(duration))
                    {
                        try
                        {
                            if (duration.Contains(":"))
                            {
                                string[] timeParts = duration.Split(':');
                                if (timeParts.Length == 3)
                                {
                                    // HH:MM:SS formatı (örn: 3:36:46 -> 3 saat 36 dakika 46 saniye)
                                    durationSeconds = int.Parse(timeParts[0]) * 3600 + int.Parse(timeParts[1]) * 60 + int.Parse(timeParts[2]);
                                }
                                else if (timeParts.Length == 2)
                                {
                                    // MM:SS formatı (örn: 5:35 -> 5 dakika 35 saniye)
                                    durationSeconds = int.Parse(timeParts[0]) * 60 + int.Parse(timeParts[1]);
                                }
                            }
                            else
                            {
                                durationSeconds = int.Parse(duration);
                            }
                        }
                        catch
                        {
                            durationSeconds = 0;
                        }
                    }

                    // Status comes from the duration alone: zero seconds is 'missed' and anything
                    // else 'answered', so a line with a duration that failed to parse is also
                    // saved as missed.
                    string callStatus = durationSeconds == 0 ? "missed" : "answered";

                    // Logları göster
                    _logger.Info($"[PARSE] Parse sonucu:");
                    _logger.Info($"  Abone (İç Hat): {subscriber}");
                    _logger.Info($"  Dış Hat: {trunk}");
                    _logger.Info($"  Tarih: {callDate}");
                    _logger.Info($"  Arayan: {callerNum}");
                    _logger.Info($"  Aranan: {calledNum}");
                    _logger.Info($"  Süre: {durationSeconds} saniye ({duration})");
                    _logger.Info($"  Tip: {callType}");
                    _logger.Info($"  Durum: {callStatus}");

                    // Veritabanına kaydet
                    SaveCDRToDatabase(callDate, callerNum, calledNum, callType, callStatus, durationSeconds, subscriber, trunk);
                }
                else
                {
                    _logger.Warning($"[PARSE] Yeterli parça yok (en az 6 gerekli, {parts.Length} bulundu): {line}");
                }
            }
            catch (Exception ex)
            {
                // Anything thrown while mapping the fields is logged with the raw line and the
                // line is dropped without a retry.
                _logger.Warning($"[PARSE] CDR satırı parse edilemedi: {line}, Hata: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// WAKEUP formatını kontrol eder
        /// </summary>
        private static bool IsWakeupFormat(string line)
        {
            // Matches any line containing WAKEUP in any letter case, anywhere in the line;
            // ProcessCDRLine checks this only after the emergency test.
            if (string.IsNullOrWhiteSpace(line))
                return false;
            
            string lineUpper = line.ToUpper().Trim();
            if (lineUpper.Contains("WAKEUP"))
                return true;
            
            return false;
        }

        /// <summary>
        /// WAKEUP formatındaki kayıtları parse eder
        /// Format: [Numara] WAKEUP S)HH:MM SET! E)HH:MM(ANSWERED!/NOT ANSWERED!/ERASED!)
        /// Örnek: "//ROOM 236      WAKEUP S)07:00 SET!" veya "//ROOM 236    WAKEUP S)15:45 ERASED!"
        /// </summary>
        private static void ProcessWakeupFormat(string line)
        {
            // Turns a wake-up line into subscriber, record date, wake-up time and status in four
            // stages: split into tokens, split tokens that join an S) or E) time to following
            // words, find the subscriber after an optional //ROOM prefix, then scan the remaining
            // tokens for a date, times and status words. Missing parts fall back to the current
            // time or to the first alphanumeric token, and the row is saved even when no
            // subscriber is found.
            try
            {
                _logger.Debug($"[WAKEUP] Wake-up satırı parse ediliyor: {line}");

                // Boşluklarla ayırma - önce daha fazla boşlukla ayır
                string[] parts = System.Text.RegularExpressions.Regex.Split(line.Trim(), @"\s{2,}");
                // As in the column parser, splitting on two or more spaces is tried first and
                // single spaces are used when that gives fewer than three pieces. '//ROOM 236
                // WAKEUP S)07:00 SET!' first gives two pieces, so it is split again into //ROOM,
                // 236, WAKEUP, S)07:00 and SET!.
                if (parts.Length < 3)
                {
                    // Tek boşlukla da ayrılmış olabilir
                    parts = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }

                _logger.Debug($"[WAKEUP] Parse edilen parçalar ({parts.Length} adet):");
                for (int i = 0; i < parts.Length; i++)
                {
                    _logger.Debug($"  [{i}] '{parts[i]}' (uzunluk: {parts[i].Length})");
                }

                // Parçaları gerekirse tekrar ayır (S) ve E) için)
                var newParts = new System.Collections.Generic.List<string>();
                // A token such as 'S)07:00 SET!' becomes 'S)07:00' and 'SET!', with any text after
                // the time broken on single spaces; text in the same token before the time is not
                // kept, so 'X S)07:00' yields only 'S)07:00'.
                foreach (var part in parts)
                {
                    string trimmed = part.Trim();
                    // S) veya E) içeren parçaları ayır
                    if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"[SE]\)\d{2}:\d{2}"))
                    {
                        // S)12:00 veya E)06:00 formatını tespit et
                        var timeMatch = System.Text.RegularExpressions.Regex.Match(trimmed, @"([SE]\)\d{2}:\d{2})");
                        if (timeMatch.Success)
                        {
                            string timePart = timeMatch.Groups[1].Value; // S)12:00 veya E)06:00
                            newParts.Add(timePart);
                            // Kalan kısmı da ekle (eğer varsa)
                            string remaining = trimmed.Substring(timeMatch.Index + timeMatch.Length).Trim();
                            if (!string.IsNullOrEmpty(remaining))
                            {
                                // Remaining'deki boşluk bazlı parçaları da ekle
                                var remainingParts = remaining.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var rp in remainingParts)
                                {
                                    if (!string.IsNullOrWhiteSpace(rp))
                                        newParts.Add(rp.Trim());
                                }
                            }
                        }
                        else
                        {
                            newParts.Add(trimmed);
                        }
                    }
                    else
                    {
                        newParts.Add(trimmed);
                    }
                }

                // The new list replaces the tokens only when it is longer, that is when at least
                // one token was actually split.
                if (newParts.Count > parts.Length)
                {
                    parts = newParts.ToArray();
                    _logger.Debug($"[WAKEUP] Parçalar yeniden düzenlendi ({parts.Length} adet):");
                    for (int i = 0; i < parts.Length; i++)
                    {
                        _logger.Debug($"  [{i}] '{parts[i]}'");
                    }
                }

                if (parts.Length < 3)
                {
                    _logger.Warning($"[WAKEUP] Yeterli parça yok: {line}");
                    return;
                }

                // Parçaları parse et
                string subscriberNumber = null;
                // Defaults: the record time is now, the status is 'active', and a parseStartIndex
                // of 0 means no //ROOM prefix has been seen.
                DateTime recordDate = DateTime.Now;
                TimeSpan? wakeupTime = null;
                string status = "active";
                int parseStartIndex = 0; // Abone numarasının indeksi

                // İlk parça: //ROOM veya //ROOM 236 olabilir
                if (parts.Length > 0)
                {
                    string firstPart = parts[0].Trim();
                    _logger.Debug($"[WAKEUP] İlk parça kontrol ediliyor: '{firstPart}'");

                    // A token like '//ROOM 236' is split and the list rebuilt with //ROOM and 236
                    // as separate tokens ahead of the rest, so later indices match the form that
                    // was split on single spaces and parseStartIndex 1 points at the subscriber.
                    if (firstPart.Contains("//ROOM") && firstPart != "//ROOM")
                    {
                        // "//ROOM 236" formatında - aynı parçada
                        string[] roomParts = firstPart.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        _logger.Debug($"[WAKEUP] //ROOM içeren parça ayrıştırıldı, {roomParts.Length} parça bulundu");
                        
                        if (roomParts.Length >= 2 && roomParts[0].ToUpper() == "//ROOM")
                        {
                            subscriberNumber = roomParts[1].Trim();
                            _logger.Debug($"[WAKEUP] //ROOM birleşik format bulundu, abone numarası: {subscriberNumber}");
                            
                            // //ROOM ve abone numarasını ayrı tut, devamını ekle
                            var rebuiltParts = new System.Collections.Generic.List<string>();
                            rebuiltParts.Add("//ROOM");
                            rebuiltParts.Add(subscriberNumber);
                            for (int i = 1; i < parts.Length; i++)
                            {
                                rebuiltParts.Add(parts[i]);
                            }
                            
                            parts = rebuiltParts.ToArray();
                            parseStartIndex = 1; // Abone numarası 1. indekste
                            _logger.Debug($"[WAKEUP] Parçalar yeniden düzenlendi ({parts.Length} adet):");
                            for (int i = 0; i < parts.Length; i++)
                            {
                                _logger.Debug($"  [{i}] '{parts[i]}'");
                            }
                        }
                    }
                    else if (firstPart == "//ROOM" || firstPart.ToUpper() == "//ROOM")
                    {
                        // Abone numarası bir sonraki parçada
                        parseStartIndex = 1; // //ROOM var, abone numarası 1. indekste
                        _logger.Debug($"[WAKEUP] //ROOM prefix'i bulundu, abone numarası [{parseStartIndex}] pozisyonunda aranacak");
                    }
                }

                // Abone numarası - parseStartIndex'ten başlayarak kontrol et
                if (string.IsNullOrEmpty(subscriberNumber) && parts.Length > parseStartIndex)
                {
                    // The token at parseStartIndex, or the one after it when that token is WAKEUP,
                    // must consist only of letters and digits to become the subscriber; otherwise
                    // a warning is logged and the fallback below may still supply one. For 'WAKEUP
                    // 236 S)07:00', index 0 is WAKEUP, so index 1 is tried and 236 accepted.
                    string subscriberPart = parts[parseStartIndex].Trim().ToUpper();

                    // WAKEUP kelimesi ise atla
                    if (subscriberPart == "WAKEUP")
                    {
                        _logger.Debug($"[WAKEUP] WAKEUP kelimesi atlandı, bir sonraki parça kontrol ediliyor");
                        parseStartIndex++; // WAKEUP atla, sonraki parçaya geç
                        if (parts.Length > parseStartIndex)
                        {
                            subscriberPart = parts[parseStartIndex].Trim();
                        }
                        else
                        {
                            _logger.Warning($"[WAKEUP] WAKEUP kelimesinden sonra abone numarası bulunamadı");
                            return;
                        }
                    }

                    // Geçerli abone numarası mı? (sayı veya alfanumerik)
                    if (subscriberPart.ToUpper() != "WAKEUP" && 
                        (System.Text.RegularExpressions.Regex.IsMatch(subscriberPart, @"^\d+$") ||
                         System.Text.RegularExpressions.Regex.IsMatch(subscriberPart, @"^[A-Za-z0-9]+$")))
                    {
                        subscriberNumber = subscriberPart;
                        _logger.Debug($"[WAKEUP] Abone numarası: {subscriberNumber}");
                    }
                    else
                    {
                        _logger.Warning($"[WAKEUP] Geçersiz abone numarası: {subscriberPart}");
                    }
                }
                else if (!string.IsNullOrEmpty(subscriberNumber))
                {
                    // //ROOM birleşik formattan zaten alındı
                    _logger.Debug($"[WAKEUP] Abone numarası birleşik formattan alındı: {subscriberNumber}");
                }

                DateTime? parsedDate = null;
                TimeSpan? recordTime = null;
                
                // The scan starts after the subscriber: at index 1 when parseStartIndex is 0 and
                // at index 2 otherwise. Each token is tried as a DD/MM/YY date, then an S) wake-up
                // time, then an E) record time, then a status word, and a later match overwrites
                // an earlier one.
                for (int i = parseStartIndex == 0 ? 1 : 2; i < parts.Length; i++)
                {
                    string part = parts[i].Trim();

                    _logger.Debug($"[WAKEUP] Parça [{i}] işleniyor: '{part}'");

                    // Tarih (DD/MM/YY formatında)
                    if (System.Text.RegularExpressions.Regex.IsMatch(part, @"^\d{2}/\d{2}/\d{2}$"))
                    {
                        string[] dateParts = part.Split('/');
                        if (dateParts.Length == 3)
                        {
                            int day = int.Parse(dateParts[0]);
                            int month = int.Parse(dateParts[1]);
                            int year = int.Parse(dateParts[2]);
                            // Years under 100 get 2000 added; an impossible day or month makes the
                            // DateTime constructor throw, and the outer catch then drops the whole
                            // line unsaved.
                            if (year < 100) year += 2000;
                            parsedDate = new DateTime(year, month, day);
                            _logger.Debug($"[WAKEUP] Kayıt tarihi bulundu: {parsedDate.Value:yyyy-MM-dd}");
                            continue;
                        }
                    }

                    // Uyandırma saati (S)HH:MM formatı)
                    if (System.Text.RegularExpressions.Regex.IsMatch(part, @"^S\)\d{2}:\d{2}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) &&
                        TimeSpan.TryParse(part.Substring(2), out var timeValue))
                    {
                        // S) must be followed by exactly two-digit hour and minute, matched in
                        // either case, and TimeSpan.TryParse reads '07:00' as seven hours.
                        wakeupTime = timeValue;
                        _logger.Debug($"[WAKEUP] Uyandırma saati bulundu: {wakeupTime.Value:hh\\:mm}");
                    }
                    else
                    {
                        // Kayıt saati (E)HH:MM formatı)
                        if (part.Contains("E)"))
                        {
                            // The E) time may sit anywhere in the token, and 'E)06:00' gives a
                            // record time of six hours. Because this Contains test is
                            // case-sensitive, the StartsWith branch below is the one that handles
                            // a lower-case prefix such as 'e)06:00'.
                            var eTimeMatch = System.Text.RegularExpressions.Regex.Match(part, @"E\)(\d{2}:\d{2})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (eTimeMatch.Success)
                            {
                                string timePart = eTimeMatch.Groups[1].Value;
                                _logger.Debug($"[WAKEUP] Kayıt saati parse ediliyor: '{timePart}' (parça içinden çıkarıldı: '{part}')");
                                if (TimeSpan.TryParse(timePart, out var extractedTime))
                                {
                                    recordTime = extractedTime;
                                    _logger.Debug($"[WAKEUP] Kayıt saati bulundu: {recordTime.Value:hh\\:mm\\:ss}");
                                    continue;
                                }
                                _logger.Warning($"[WAKEUP] Kayıt saati parse edilemedi: '{timePart}'");
                            }
                        }
                        else if (part.StartsWith("E)", StringComparison.OrdinalIgnoreCase))
                        {
                            string timePart = part.Substring(2).Trim();
                            _logger.Debug($"[WAKEUP] Kayıt saati parse ediliyor: '{timePart}'");
                            if (TimeSpan.TryParse(timePart, out var extractedTime))
                            {
                                recordTime = extractedTime;
                                _logger.Debug($"[WAKEUP] Kayıt saati bulundu: {recordTime.Value:hh\\:mm\\:ss}");
                                continue;
                            }
                            _logger.Warning($"[WAKEUP] Kayıt saati parse edilemedi: '{timePart}'");
                        }

                        // Durum: WAKEUP, SET!, ANSWERED!, NOT ANSWERED!, ERASED!
                        if (part.ToUpper() == "WAKEUP")
                        {
                            // WAKEUP kelimesini atla
                            _logger.Debug($"[WAKEUP] WAKEUP kelimesi atlandı");
                        }
                        else
                        {
                            string partUpper = part.ToUpper();
                            
                            // SET! maps to active, ANSWERED! to completed, ERASED! to cancelled,
                            // and NOT followed by ANSWERED! to failed, whichever of the two tokens
                            // the scan reaches the pair through; a bare NOT also gives failed, and
                            // any unknown word leaves the status unchanged.
                            if (partUpper == "SET!")
                            {
                                status = "active";
                                _logger.Debug($"[WAKEUP] Durum bulundu: {status} (SET!)");
                            }
                            else if (partUpper == "ANSWERED!")
                            {
                                // NOT ANSWERED! kontrolü
                                if (i > 0 && parts[i - 1].Trim().ToUpper() == "NOT")
                                {
                                    status = "failed";
                                    _logger.Debug($"[WAKEUP] Durum bulundu: {status} (NOT  ANSWERED!)");
                                }
                                else
                                {
                                    status = "completed";
                                    _logger.Debug($"[WAKEUP] Durum bulundu: {status} (ANSWERED!)");
                                }
                            }
                            else if (partUpper == "ERASED!")
                            {
                                status = "cancelled";
                                _logger.Debug($"[WAKEUP] Durum bulundu: {status} (ERASED!)");
                            }
                            else if (partUpper == "NOT")
                            {
                                // Sonraki parça ANSWERED! olabilir (NOT ANSWERED!)
                                if (i + 1 < parts.Length && parts[i + 1].Trim().ToUpper() == "ANSWERED!")
                                {
                                    status = "failed";
                                    _logger.Debug($"[WAKEUP] Durum bulundu: {status} (NOT  ANSWERED!)");
                                    // Advancing past ANSWERED! keeps that token from being
                                    // processed a second time in the next iteration.
                                    i++; // ANSWERED! parçasını da atla
                                }
                                else
                                {
                                    status = "failed";
                                    _logger.Debug($"[WAKEUP] Durum bulundu: {status} (NOT)");
                                }
                            }
                        }
                    }
                }

                // record_date oluştur: tarih + kayıt saati (varsa)
                if (parsedDate.HasValue)
                {
                    // The record date is chosen in this order: parsed date plus E) time, the date
                    // alone at midnight, today plus the E) time, or the current moment. The
                    // wake-up time is kept separate and is not part of this value.
                    if (recordTime.HasValue)
                    {
                        recordDate = parsedDate.Value.Date.Add(recordTime.Value);
                        _logger.Debug($"[WAKEUP] record_date oluşturuldu: {recordDate:yyyy-MM-dd HH:mm:ss}");
                    }
                    else
                    {
                        recordDate = parsedDate.Value;
                        _logger.Debug($"[WAKEUP] record_date (saat olmadan): {recordDate:yyyy-MM-dd HH:mm:ss}");
                    }
                }
                else if (recordTime.HasValue)
                {
                    recordDate = DateTime.Now.Date.Add(recordTime.Value);
                    _logger.Debug($"[WAKEUP] record_date (tarih olmadan, saat var): {recordDate:yyyy-MM-dd HH:mm:ss}");
                }
                else
                {
                    // Varsayılan: şu anki zaman
                    recordDate = DateTime.Now;
                    _logger.Debug($"[WAKEUP] record_date (varsayılan): {recordDate:yyyy-MM-dd HH:mm:ss}");
                }

                // Eğer subscriberNumber hala null ise, fallback olarak son çare dene
                if (string.IsNullOrEmpty(subscriberNumber))
                {
                    // Herhangi bir parçadan sayı veya alfanumerik değer bul
                    if (parts.Length > 0)
                    {
                        // The fallback takes the first token, from index 0, that consists only of
                        // letters and digits, so a plain word can be chosen when no such number
                        // precedes it.
                        foreach (var testPart in parts)
                        {
                            string testPartTrimmed = testPart.Trim();
                            if (System.Text.RegularExpressions.Regex.IsMatch(testPartTrimmed, @"^\d+$") ||
                                System.Text.RegularExpressions.Regex.IsMatch(testPartTrimmed, @"^[A-Za-z0-9]+$"))
                            {
                                subscriberNumber = testPartTrimmed;
                                _logger.Debug($"[WAKEUP] Abone numarası (fallback): {subscriberNumber}");
                                break;
                            }
                        }
                    }
                }

                _logger.Info($"[WAKEUP] Parse sonucu:");
                _logger.Info($"  Abone: {subscriberNumber ?? "N/A"}");
                _logger.Info($"  Kayıt Tarihi/Saati: {recordDate:yyyy-MM-dd HH:mm:ss}");
                _logger.Info($"  Uyandırma Saati: {wakeupTime?.ToString("hh\\:mm") ?? "N/A"}");
                _logger.Info($"  Durum: {status}");

                // Veritabanına kaydet
                SaveWakeupToDatabase(
                    subscriberNumber,
                    recordDate,
                    wakeupTime,
                    status,
                    line
                );
            }
            catch (Exception ex)
            {
                _logger.Warning($"[WAKEUP] Wake-up satırı parse edilemedi: {line}, Hata: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Wake-up kaydını veritabanına kaydeder
        /// </summary>
        private static void SaveWakeupToDatabase(string subscriberNumber, DateTime recordDate, TimeSpan? wakeupTime, string status, string rawData)
        {
            // Inserts one wake-up row unless a row with the same subscriber, record date and
            // wake-up time already exists; a missing wake-up time is matched against stored nulls
            // through the explicit IS NULL clause. Both statements share one connection that the
            // using block disposes, and errors are logged and swallowed so the caller moves on to
            // the next line.
            try
            {
                using (var conn = _dbHelper.GetConnection())
                {
                    // Aynı kayıt var mı kontrol et (duplicate önleme)
                    string checkSql = @"SELECT COUNT(*) FROM wakeup_logs 
                        WHERE subscriber_number = @subscriber 
                        AND record_date = @record_date
                        AND (wakeup_time = @wakeup_time OR (@wakeup_time IS NULL AND wakeup_time IS NULL))";
                    
                    using (var checkCmd = new MySqlConnector.MySqlCommand(checkSql, conn))
                    {
                        checkCmd.Parameters.AddWithValue("@subscriber", subscriberNumber ?? (object)DBNull.Value);
                        checkCmd.Parameters.AddWithValue("@record_date", recordDate);
                        // The wake-up time is sent as hh:mm:ss text, so seven hours becomes
                        // '07:00:00', in both the check and the insert, so both compare the same
                        // text.
                        checkCmd.Parameters.AddWithValue("@wakeup_time", wakeupTime?.ToString("hh\\:mm\\:ss") ?? (object)DBNull.Value);
                        
                        int exists = Convert.ToInt32(checkCmd.ExecuteScalar());
                        if (exists > 0)
                        {
                            _logger.Debug($"Wake-up kaydı zaten mevcut, atlanıyor: {subscriberNumber} - {recordDate}");
                            return;
                        }
                    }

                    // Yeni kayıt ekle
                    string sql = @"INSERT INTO wakeup_logs 
                        (subscriber_number, record_date, wakeup_time, status, raw_data, created_date) 
                        VALUES (@subscriber_number, @record_date, @wakeup_time, @status, @raw_data, NOW())";
                    
                    using (var cmd = new MySqlConnector.MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@subscriber_number", subscriberNumber ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@record_date", recordDate);
                        cmd.Parameters.AddWithValue("@wakeup_time", wakeupTime?.ToString("hh\\:mm\\:ss") ?? (object)DBNull.Value);
                        // A null status falls back to 'active', and created_date is filled by the
                        // server's NOW().
                        cmd.Parameters.AddWithValue("@status", status ?? "active");
                        cmd.Parameters.AddWithValue("@raw_data", rawData ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                        
                        _logger.Info($"Wake-up kaydı eklendi: {subscriberNumber} - {recordDate} ({status})");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Wake-up veritabanı kayıt hatası: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Inserts one call row unless one with the same caller, called number, call date and
        /// duration already exists; type, status, subscriber and trunk are not compared. Since the
        /// column formats produce call dates with zero seconds, two calls between the same numbers
        /// in the same minute with the same duration match each other here. Errors are logged and
        /// swallowed.
        /// </summary>
        private static void SaveCDRToDatabase(DateTime callDate, string callerNumber, string calledNumber, 
            string callType, string callStatus, int duration, string subscriberNumber = null, string trunkNumber = null)
        {
            try
            {
                using (var conn = _dbHelper.GetConnection())
                {
                    // Aynı kayıt var mı kontrol et (duplicate önleme)
                    string checkSql = @"SELECT COUNT(*) FROM cdr_logs 
                        WHERE caller_number = @caller AND called_number = @called 
                        AND call_date = @date AND call_duration = @duration";
                    
                    using (var checkCmd = new MySqlConnector.MySqlCommand(checkSql, conn))
                    {
                        checkCmd.Parameters.AddWithValue("@caller", callerNumber ?? (object)DBNull.Value);
                        checkCmd.Parameters.AddWithValue("@called", calledNumber ?? (object)DBNull.Value);
                        checkCmd.Parameters.AddWithValue("@date", callDate);
                        checkCmd.Parameters.AddWithValue("@duration", duration);
                        
                        int exists = Convert.ToInt32(checkCmd.ExecuteScalar());
                        if (exists > 0)
                        {
                            _logger.Debug($"CDR kaydı zaten mevcut, atlanıyor: {callerNumber} -> {calledNumber}");
                            return;
                        }
                    }

                    // Yeni kayıt ekle
                    string sql = @"INSERT INTO cdr_logs 
                        (call_date, caller_number, called_number, call_type, call_status, call_duration, subscriber_number, trunk_number, created_date) 
                        VALUES (@call_date, @caller_number, @called_number, @call_type, @call_status, @call_duration, @subscriber_number, @trunk_number, NOW())";
                    
                    using (var cmd = new MySqlConnector.MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@call_date", callDate);
                        cmd.Parameters.AddWithValue("@caller_number", callerNumber ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@called_number", calledNumber ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@call_type", callType ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@call_status", callStatus ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@call_duration", duration);
                        // Subscriber and trunk default to null in the signature and are then saved
                        // as NULL, which is what the comma-format path receives.
                        cmd.Parameters.AddWithValue("@subscriber_number", subscriberNumber ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@trunk_number", trunkNumber ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                        
                        _logger.Info($"CDR kaydı eklendi: {callerNumber} -> {calledNumber} ({callType}, {callStatus}, {duration}s)");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"CDR veritabanı kayıt hatası: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Closes the stream, then the client, and sets each field to null; the null checks mean a
        /// second call only logs, which matters because the Ctrl+C handler, a failed connect and
        /// the end of Main can all call it. Clearing _tcpClient also ends the read loop's
        /// condition.
        /// </summary>
        private static void Disconnect()
        {
            try
            {
                if (_stream != null)
                {
                    _stream.Close();
                    _stream = null;
                }
                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                    _tcpClient = null;
                }
                _logger.Info("Santral bağlantısı kapatıldı");
            }
            catch (Exception ex)
            {
                _logger.Error($"Bağlantı kapatma hatası: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Acil çağrı formatını kontrol eder (EMERGENZA içeren satırlar)
        /// </summary>
        private static bool IsEmergencyCallFormat(string line)
        {
            // Matches any line containing EMERGENZA in any letter case; because ProcessCDRLine
            // tests this first, such lines never reach the wake-up or column parsers.
            if (string.IsNullOrWhiteSpace(line))
                return false;

            string lineUpper = line.ToUpper().Trim();
            if (lineUpper.Contains("EMERGENZA"))
                return true;

            return false;
        }

        /// <summary>
        /// Acil çağrı formatındaki kayıtları parse eder
        /// Format: ESP: EMERGENZA  : 227 ==> STA: 234 !!! (WL) D)08/09/25 S)22:40
        /// </summary>
        private static void ProcessEmergencyCallFormat(string line)
        {
            // Splits on single spaces and scans the tokens once: a number after ':' or DA is the
            // caller, a number after '==>STA:', '==>STA' or 'STA:' is the answerer, a D) token is
            // the date and an S) token the time. For 'ESP: EMERGENZA  : 227 ==> STA: 234 !!! (WL)'
            // followed by D) and S)22:40 tokens, the caller is 227, the answerer 234 and the time
            // 22:40.
            try
            {
                _logger.Debug($"[EMERGENCY] Acil çağrı satırı parse ediliyor: {line}");

                // Önce tüm parçaları al ve log'la
                string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                _logger.Debug($"[EMERGENCY] Parse edilen parçalar ({parts.Length} adet):");
                for (int i = 0; i < parts.Length; i++)
                {
                    _logger.Debug($"  [{i}] '{parts[i]}'");
                }

                // Fewer than five tokens cannot hold the markers and both numbers, so such a line
                // is dropped with a warning.
                if (parts.Length < 5)
                {
                    _logger.Warning($"[EMERGENCY] Yeterli parça yok: {line}");
                    return;
                }

                // Parçaları parse et
                string callerSubscriber = null;
                string answeredSubscriber = null;
                DateTime callDate = DateTime.Now;
                DateTime? parsedDate = null;
                TimeSpan? callTime = null;

                // Arayan abone: ":" veya "DA" sonrası gelen sayı
                // Cevaplayan abone: "==>STA:" sonrası gelen sayı
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i].Trim();
                    
                    _logger.Debug($"[EMERGENCY] Parça [{i}] işleniyor: '{part}'");

                    // Marker tokens are skipped only as candidates; the checks below still look
                    // back at them through parts[i - 1].
                    if (part == "EMERGENZA" || part == "(WL)" || part == "==>STA:" || part == "==>STA" || 
                        part == "DA" || part == ":" || part == "!!!")
                    {
                        continue; // Bu parçaları atla
                    }

                    // Arayan abone (":" veya "DA" sonrası)
                    if (i > 0 && callerSubscriber == null && 
                        System.Text.RegularExpressions.Regex.IsMatch(part, @"^\d+$") &&
                        (parts[i - 1].Trim() == ":" || parts[i - 1].Trim().ToUpper() == "DA"))
                    {
                        // Only the first matching number is kept for each role, because the null
                        // checks stop later matches from replacing it.
                        callerSubscriber = part;
                        _logger.Debug($"[EMERGENCY] Acil çağrıyı yapan abone bulundu: {callerSubscriber}");
                        continue;
                    }

                    // Cevaplayan abone ("==>STA:", "==>STA" veya "==> STA:" sonrası)
                    if (i > 0 && answeredSubscriber == null && 
                        System.Text.RegularExpressions.Regex.IsMatch(part, @"^\d+$") &&
                        (parts[i - 1].Trim() == "==>STA:" || parts[i - 1].Trim() == "==>STA" || parts[i - 1].Trim() == "STA:"))
                    {
                        answeredSubscriber = part;
                        _logger.Debug($"[EMERGENCY] Acil çağrıyı cevaplayan abone bulundu: {answeredSubscriber}");
                        continue;
                    }

                    // Tarih (D) ile başlar, örn: "D)28/08/25")
                    if (part.StartsWith("D)", StringComparison.OrdinalIgnoreCase))
                    {
                        string datePart = part.Substring(2);
                        if (System.Text.RegularExpressions.Regex.IsMatch(datePart, @"^\d{2}/\d{2}/\d{2}$"))
                        {
                            string[] dateParts = datePart.Split('/');
                            if (dateParts.Length == 3)
                            {
                                int day = int.Parse(dateParts[0]);
                                int month = int.Parse(dateParts[1]);
                                int year = int.Parse(dateParts[2]);
                                
                                if (year < 100)
                                    year += 2000;
                                
                                // A D) date must be exactly dd/mm/yy; years under 100 get 2000
                                // added, and an impossible date throws into the outer catch, so
                                // nothing is saved.
                                parsedDate = new DateTime(year, month, day);
                                _logger.Debug($"[EMERGENCY] Tarih bulundu: {parsedDate.Value:yyyy-MM-dd}");
                                continue;
                            }
                        }
                    }
                    // Saat (S) ile başlar) - "S)22:40" veya "s)11:19"
                    if (part.StartsWith("S)", StringComparison.OrdinalIgnoreCase))
                    {
                        string timePart = part.Substring(2);
                        // The S) time goes straight to TimeSpan.TryParse without a shape check, so
                        // '22:40' gives 22 hours 40 minutes and an unparseable value is ignored.
                        if (TimeSpan.TryParse(timePart, out var timeValue))
                        {
                            callTime = timeValue;
                            _logger.Debug($"[EMERGENCY] Saat bulundu: {callTime.Value:hh\\:mm}");
                        }
                    }
                }

                // call_date oluştur: tarih + saat (varsa)
                if (parsedDate.HasValue)
                {
                    // The call date is built like the wake-up record date: date plus time, date
                    // alone at midnight, today plus time, or the current moment.
                    if (callTime.HasValue)
                    {
                        callDate = parsedDate.Value.Date.Add(callTime.Value);
                        _logger.Debug($"[EMERGENCY] call_date oluşturuldu: {callDate:yyyy-MM-dd HH:mm:ss}");
                    }
                    else
                    {
                        callDate = parsedDate.Value;
                        _logger.Debug($"[EMERGENCY] call_date (saat olmadan): {callDate:yyyy-MM-dd HH:mm:ss}");
                    }
                }
                else if (callTime.HasValue)
                {
                    callDate = DateTime.Now.Date.Add(callTime.Value);
                    _logger.Debug($"[EMERGENCY] call_date (tarih olmadan, saat var): {callDate:yyyy-MM-dd HH:mm:ss}");
                }
                else
                {
                    // Varsayılan: şu anki zaman
                    callDate = DateTime.Now;
                    _logger.Debug($"[EMERGENCY] call_date (varsayılan): {callDate:yyyy-MM-dd HH:mm:ss}");
                }

                // Eğer aboneler hala null ise, alternatif arama yap
                if (string.IsNullOrEmpty(callerSubscriber))
                {
                    // "DA" ":" sonrası gelen sayıyı bul
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // A second pass for the caller: the first DA token followed by a lone ':'
                        // token and then a number.
                        if (parts[i].Trim().ToUpper() == "DA" && 
                            i + 2 < parts.Length && 
                            parts[i + 1].Trim() == ":" &&
                            System.Text.RegularExpressions.Regex.IsMatch(parts[i + 2].Trim(), @"^\d+$"))
                        {
                            callerSubscriber = parts[i + 2].Trim();
                            _logger.Debug($"[EMERGENCY] Acil çağrıyı yapan abone (alternatif): {callerSubscriber}");
                            break;
                        }
                    }
                }

                if (string.IsNullOrEmpty(answeredSubscriber))
                {
                    // "==>STA:" veya "==>STA" sonrası sayı bul
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // A second pass for the answerer: the number directly after an '==>STA:'
                        // or '==>STA' token.
                        if (parts[i].Trim() == "==>STA:" || parts[i].Trim() == "==>STA")
                        {
                            if (i + 1 < parts.Length && 
                                System.Text.RegularExpressions.Regex.IsMatch(parts[i + 1].Trim(), @"^\d+$"))
                            {
                                answeredSubscriber = parts[i + 1].Trim();
                                _logger.Debug($"[EMERGENCY] Acil çağrıyı cevaplayan abone (alternatif): {answeredSubscriber}");
                                break;
                            }
                        }
                    }
                }

                _logger.Info($"[EMERGENCY] Parse sonucu:");
                _logger.Info($"  Acil çağrıyı yapan abone: {callerSubscriber ?? "N/A"}");
                _logger.Info($"  Acil çağrıyı cevaplayan abone: {answeredSubscriber ?? "N/A"}");
                _logger.Info($"  Tarih/Saat: {callDate:yyyy-MM-dd HH:mm:ss}");

                // Veritabanına kaydet
                if (!string.IsNullOrEmpty(callerSubscriber) && !string.IsNullOrEmpty(answeredSubscriber))
                {
                    // A row is written only when both numbers were found; the call date has a
                    // value in every case through the fallbacks above.
                    SaveEmergencyCallToDatabase(callerSubscriber, answeredSubscriber, callDate, line);
                }
                else
                {
                    _logger.Warning($"[EMERGENCY] Abone numaraları bulunamadı, kayıt atlandı: {line}");
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"[EMERGENCY] Acil çağrı satırı parse edilemedi: {line}, Hata: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Acil çağrı kaydını veritabanına kaydeder
        /// </summary>
        private static void SaveEmergencyCallToDatabase(string callerSubscriber, string answeredSubscriber, DateTime callDate, string rawData)
        {
            // Inserts one emergency row unless one with the same caller, answerer and call date
            // exists, storing the raw line alongside; errors are logged and swallowed like in the
            // other save methods.
            try
            {
                using (var conn = _dbHelper.GetConnection())
                {
                    // Aynı kayıt var mı kontrol et (duplicate önleme)
                    string checkSql = @"SELECT COUNT(*) FROM emergency_call_logs 
                        WHERE caller_subscriber = @caller_subscriber 
                        AND answered_subscriber = @answered_subscriber
                        AND call_date = @call_date";
                    
                    using (var checkCmd = new MySqlConnector.MySqlCommand(checkSql, conn))
                    {
                        checkCmd.Parameters.AddWithValue("@caller_subscriber", callerSubscriber ?? (object)DBNull.Value);
                        checkCmd.Parameters.AddWithValue("@answered_subscriber", answeredSubscriber ?? (object)DBNull.Value);
                        checkCmd.Parameters.AddWithValue("@call_date", callDate);
                        
                        int exists = Convert.ToInt32(checkCmd.ExecuteScalar());
                        if (exists > 0)
                        {
                            _logger.Debug($"Acil çağrı kaydı zaten mevcut, atlanıyor: {callerSubscriber} -> {answeredSubscriber} - {callDate}");
                            return;
                        }
                    }

                    // Yeni kayıt ekle
                    string sql = @"INSERT INTO emergency_call_logs 
                        (caller_subscriber, answered_subscriber, call_date, raw_data, created_date) 
                        VALUES (@caller_subscriber, @answered_subscriber, @call_date, @raw_data, NOW())";
                    
                    using (var cmd = new MySqlConnector.MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@caller_subscriber", callerSubscriber ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@answered_subscriber", answeredSubscriber ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@call_date", callDate);
                        cmd.Parameters.AddWithValue("@raw_data", rawData ?? (object)DBNull.Value);
                        cmd.ExecuteNonQuery();
                        
                        _logger.Info($"Acil çağrı kaydı eklendi: {callerSubscriber} -> {answeredSubscriber} ({callDate:yyyy-MM-dd HH:mm:ss})");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Acil çağrı veritabanı kayıt hatası: {ex.Message}", ex);
            }
        }
    }
}
