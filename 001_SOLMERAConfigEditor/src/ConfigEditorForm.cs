/*
 * Runs a fixed-size dialog that edits the application's INI settings file through five tabs of
 * text boxes, one checkbox and one drop-down list. The constructor finds or creates the file,
 * builds every control, fills the controls from the file and records a fingerprint of the loaded
 * values. That order matters because filling and reading look controls up by name in the finished
 * control tree. On save, the file is re-read into a case-insensitive section/key dictionary, the
 * form's values are laid over it and the whole file is rewritten. A service restart runs only when
 * the current fingerprint differs from the one taken at load.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using SOLMERA.Common;

namespace SOLMERA.ConfigEditor
{
    /// <summary>
    /// Form state lives in the named controls themselves; the fields hold only the chosen file
    /// path, the reader used for the initial fill and the load-time fingerprint.
    /// </summary>
    public class ConfigEditorForm : Form
    {
        /// <summary>
        /// Used only by LoadValues; saving parses the file on its own instead of going through this
        /// reader.
        /// </summary>
        private ConfigReader _config;
        private string _configPath = string.Empty;
        /// <summary>
        /// Joined control values captured right after LoadValues; BtnSave_Click compares against it
        /// to decide whether the restart helper is called.
        /// </summary>
        private string _formSnapshotAfterLoad = string.Empty;
        /// <summary>
        /// Nullable because these are assigned in CreateUI rather than at declaration.
        /// </summary>
        private TabControl? tabControl;
        private Button? btnSave;
        private Button? btnCancel;
        private Button? btnOpenFile;

        public ConfigEditorForm()
        {
            // LoadConfig must run before LoadValues because it sets _config. CreateUI must also
            // run before LoadValues, because SetControlValue silently skips any name it cannot
            // find in the control tree.
            InitializeComponent();
            LoadConfig();
            CreateUI();
            LoadValues();
        }

        /// <summary>
        /// A fixed border with maximize and minimize turned off keeps the 700 px width, and the
        /// absolute button positions at x 500 and 590 fit inside that width.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "OBSABEX SES KAYIT VE SMDR - Yapılandırma Editörü";
            this.Size = new Size(700, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
        }

        /// <summary>
        /// Chooses the file in three steps: the fixed path if it exists, else config.ini in the
        /// application's base directory, else a newly written default at the fixed path.
        /// </summary>
        private void LoadConfig()
        {
            // C:\solmera\config\config.ini dosyasını kullan
            _configPath = @"C:\solmera\config\config.ini";

            // Eğer config.ini yoksa, uygulama dizinindeki config.ini'yi kontrol et
            if (!File.Exists(_configPath))
            {
                // Checked only when the fixed path is missing, so a file at the fixed path always
                // takes precedence over one beside the executable.
                var appConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
                if (File.Exists(appConfigPath))
                {
                    _configPath = appConfigPath;
                }
                else
                {
                    // Hiçbir config.ini yoksa, C:\solmera\config\config.ini'yi oluştur
                    var configDir = Path.GetDirectoryName(_configPath);
                    // Reached only when neither file exists; the default is written to the fixed
                    // location, never to the application folder.
                    if (!Directory.Exists(configDir))
                    {
                        Directory.CreateDirectory(configDir);
                    }

                    // Varsayılan config oluştur
                    CreateDefaultConfig();
                }
            }

            // The path chosen here is reused by save and by the Open File button, so all three act
            // on the same file.
            _config = new ConfigReader(_configPath);
        }

        /// <summary>
        /// The template's sections and keys match those LoadValues reads and BtnSave_Click writes.
        /// TELNET timeout is the one key that has no control on the form; it survives saves because
        /// saving merges into the file's existing content.
        /// </summary>
        private void CreateDefaultConfig()
        {
            var defaultConfig = @"[MAIL]
pop3_server = mail.example.com
pop3_port = 995
pop3_username = user@example.com
pop3_password = 
use_ssl = true

[DATABASE]
db_host = localhost
db_port = 3306
db_name = ses_kayit_db
db_username = root
db_password = 

[CENTRAL]
telnet_host = 192.168.1.100
telnet_port = 23
telnet_username = admin
telnet_password = 

[TELNET]
host = 192.168.1.100
port = 6016
timeout = 30

[PATHS]
recordings_folder = recordings
logs_folder = logs

[SETTINGS]
check_interval = 300
reconnect_interval = 30
log_level = INFO
";
            File.WriteAllText(_configPath, defaultConfig, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Builds one tab per settings group, each holding a single panel, plus a bottom strip with
        /// three buttons. Control names set here are the lookup keys used everywhere else.
        /// </summary>
        private void CreateUI()
        {
            // Tab Control
            tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Padding = new Point(10, 5)
            };

            // Mail Ayarları Tab
            var mailTab = new TabPage("Mail Ayarları");
            // Each panel is docked to fill its tab and has AutoScroll on, so rows placed below the
            // visible area can still be reached.
            mailTab.Controls.Add(CreateMailPanel());
            tabControl.TabPages.Add(mailTab);

            // Veritabanı Tab
            var dbTab = new TabPage("Veritabanı");
            dbTab.Controls.Add(CreateDatabasePanel());
            tabControl.TabPages.Add(dbTab);

            // Santral Bağlantısı Tab
            var centralTab = new TabPage("Santral Bağlantısı");
            centralTab.Controls.Add(CreateCentralPanel());
            tabControl.TabPages.Add(centralTab);

            // Klasör Yolları Tab
            var pathsTab = new TabPage("Klasör Yolları");
            pathsTab.Controls.Add(CreatePathsPanel());
            tabControl.TabPages.Add(pathsTab);

            // Genel Ayarlar Tab
            var settingsTab = new TabPage("Genel Ayarlar");
            settingsTab.Controls.Add(CreateSettingsPanel());
            tabControl.TabPages.Add(settingsTab);

            // Button Panel
            var buttonPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                Padding = new Padding(10)
            };

            // Dosyayı Aç Button
            btnOpenFile = new Button
            {
                Text = "Dosyayı Aç",
                Location = new Point(10, 10),
                Size = new Size(100, 30)
            };
            // Opens the raw file in an external editor; it does not reload the form afterwards.
            btnOpenFile.Click += BtnOpenFile_Click;
            buttonPanel.Controls.Add(btnOpenFile);

            // İptal Button
            btnCancel = new Button
            {
                Text = "İptal",
                Location = new Point(500, 10),
                Size = new Size(80, 30)
            };
            // Closes without writing anything, so the file on disk is left exactly as loaded.
            btnCancel.Click += (s, e) => this.Close();
            buttonPanel.Controls.Add(btnCancel);

            // Kaydet Button
            btnSave = new Button
            {
                Text = "Kaydet",
                Location = new Point(590, 10),
                Size = new Size(80, 30)
            };
            // Save is the only path that writes the file after startup.
            btnSave.Click += BtnSave_Click;
            buttonPanel.Controls.Add(btnSave);

            // The tab control fills the area left above the bottom-docked button strip.
            this.Controls.Add(tabControl);
            this.Controls.Add(buttonPanel);
        }

        /// <summary>
        /// Rows advance 35 px: server at 10, port at 45, username at 80, password at 115, the
        /// show-password toggle at 143 and SSL at 175.
        /// </summary>
        private Panel CreateMailPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            panel.AutoScroll = true;

            int y = 10;
            AddLabel(panel, "POP3 Sunucu:", 10, y);
            AddTextBox(panel, "txtPop3Server", 170, y, 300);
            y += 35;

            AddLabel(panel, "POP3 Port:", 10, y);
            AddTextBox(panel, "txtPop3Port", 170, y, 100);
            y += 35;

            AddLabel(panel, "Kullanıcı Adı:", 10, y);
            AddTextBox(panel, "txtPop3Username", 170, y, 300);
            y += 35;

            AddLabel(panel, "Şifre:", 10, y);
            var txtPassword = AddTextBox(panel, "txtPop3Password", 170, y, 300);
            // Masked by default; only the checkbox below unmasks it.
            txtPassword.UseSystemPasswordChar = true;
            y += 28;

            var chkShowMailPassword = new CheckBox
            {
                Text = "Şifreyi göster",
                Location = new Point(170, y),
                Size = new Size(200, 22),
                TabStop = true
            };
            // Changes only how the text is displayed, not the value. The checkbox has no Name, so
            // the fingerprint and save never see it.
            chkShowMailPassword.CheckedChanged += (s, e) => { txtPassword.UseSystemPasswordChar = !chkShowMailPassword.Checked; };
            panel.Controls.Add(chkShowMailPassword);
            y += 32;

            AddCheckBox(panel, "chkUseSsl", "SSL/TLS Kullan", 10, y);
            return panel;
        }

        private Panel CreateDatabasePanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            panel.AutoScroll = true;

            int y = 10;
            AddLabel(panel, "Sunucu:", 10, y);
            AddTextBox(panel, "txtDbHost", 170, y, 300);
            y += 35;

            AddLabel(panel, "Port:", 10, y);
            AddTextBox(panel, "txtDbPort", 170, y, 100);
            y += 35;

            AddLabel(panel, "Veritabanı Adı:", 10, y);
            AddTextBox(panel, "txtDbName", 170, y, 300);
            y += 35;

            AddLabel(panel, "Kullanıcı Adı:", 10, y);
            AddTextBox(panel, "txtDbUsername", 170, y, 300);
            y += 35;

            AddLabel(panel, "Şifre:", 10, y);
            var txtDbPassword = AddTextBox(panel, "txtDbPassword", 170, y, 300);
            txtDbPassword.UseSystemPasswordChar = true;
            return panel;
        }

        /// <summary>
        /// Holds two groups: the CENTRAL section's host, port and credentials, then the separate
        /// TELNET section's host and port under a bold heading.
        /// </summary>
        private Panel CreateCentralPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            panel.AutoScroll = true;

            int y = 10;
            AddLabel(panel, "Santral Adresi:", 10, y);
            AddTextBox(panel, "txtCentralHost", 170, y, 300);
            y += 35;

            AddLabel(panel, "Santral Port:", 10, y);
            AddTextBox(panel, "txtCentralPort", 170, y, 100);
            y += 35;

            AddLabel(panel, "Kullanıcı Adı:", 10, y);
            AddTextBox(panel, "txtCentralUsername", 170, y, 300);
            y += 35;

            AddLabel(panel, "Şifre:", 10, y);
            var txtCentralPassword = AddTextBox(panel, "txtCentralPassword", 170, y, 300);
            txtCentralPassword.UseSystemPasswordChar = true;
            // The 50 px step leaves a visible gap before the second group's heading.
            y += 50;

            AddLabel(panel, "Alternatif TELNET Ayarları (cdr_reader.py için):", 10, y, 400);
            // Reaches the heading through the panel's last control. This works because AddLabel
            // appends exactly one control and nothing is added in between.
            panel.Controls[panel.Controls.Count - 1].Font = new Font(panel.Controls[panel.Controls.Count - 1].Font, FontStyle.Bold);
            y += 30;

            AddLabel(panel, "TELNET Host:", 10, y);
            AddTextBox(panel, "txtTelnetHost", 170, y, 300);
            y += 35;

            AddLabel(panel, "TELNET Port:", 10, y);
            AddTextBox(panel, "txtTelnetPort", 170, y, 100);

            return panel;
        }

        private Panel CreatePathsPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            panel.AutoScroll = true;

            int y = 10;
            AddLabel(panel, "Ses Kayıtları Klasörü:", 10, y);
            AddTextBox(panel, "txtRecordingsFolder", 170, y, 400);
            y += 35;

            AddLabel(panel, "Log Klasörü:", 10, y);
            AddTextBox(panel, "txtLogsFolder", 170, y, 400);

            return panel;
        }

        /// <summary>
        /// Labels here are widened to 200 px and inputs moved to x 220 to fit the longer captions.
        /// </summary>
        private Panel CreateSettingsPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            panel.AutoScroll = true;

            int y = 10;
            AddLabel(panel, "Mail Kontrol Aralığı (saniye):", 10, y, 200);
            AddTextBox(panel, "txtCheckInterval", 220, y, 100);
            y += 35;

            AddLabel(panel, "Yeniden Bağlanma Aralığı (saniye):", 10, y, 200);
            AddTextBox(panel, "txtReconnectInterval", 220, y, 100);
            y += 35;

            AddLabel(panel, "Log Seviyesi:", 10, y, 200);
            var cmbLogLevel = new ComboBox
            {
                Name = "cmbLogLevel",
                Location = new Point(220, y),
                Size = new Size(150, 20),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // With DropDownList style the user can pick only one of these four strings and cannot
            // type another.
            cmbLogLevel.Items.AddRange(new[] { "DEBUG", "INFO", "WARNING", "ERROR" });
            panel.Controls.Add(cmbLogLevel);

            return panel;
        }

        /// <summary>
        /// The default width of 150 keeps labels starting at x 10 clear of inputs placed at x 170.
        /// </summary>
        private void AddLabel(Panel panel, string text, int x, int y, int width = 150)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 20)
            };
            panel.Controls.Add(label);
        }

        /// <summary>
        /// The name set here is what SetControlValue and GetControlValue search for, so it must
        /// match the strings used in LoadValues, the fingerprint and save.
        /// </summary>
        private TextBox AddTextBox(Panel panel, string name, int x, int y, int width)
        {
            var textBox = new TextBox
            {
                Name = name,
                Location = new Point(x, y),
                Size = new Size(width, 20)
            };
            panel.Controls.Add(textBox);
            return textBox;
        }

        private CheckBox AddCheckBox(Panel panel, string name, string text, int x, int y)
        {
            var checkBox = new CheckBox
            {
                Name = name,
                Text = text,
                Location = new Point(x, y),
                Size = new Size(200, 20)
            };
            panel.Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// Each third argument is handed to ConfigReader as the fallback for that key. The order of
        /// calls is irrelevant because each value goes to a control found by name.
        /// </summary>
        private void LoadValues()
        {
            SetControlValue("txtPop3Server", _config.Get("MAIL", "pop3_server", ""));
            SetControlValue("txtPop3Port", _config.Get("MAIL", "pop3_port", "995"));
            SetControlValue("txtPop3Username", _config.Get("MAIL", "pop3_username", ""));
            SetControlValue("txtPop3Password", _config.Get("MAIL", "pop3_password", ""));
            // GetBool is used here because SetControlValue ticks a checkbox only for a bool value.
            SetControlValue("chkUseSsl", _config.GetBool("MAIL", "use_ssl", true));

            SetControlValue("txtDbHost", _config.Get("DATABASE", "db_host", "localhost"));
            SetControlValue("txtDbPort", _config.Get("DATABASE", "db_port", "3306"));
            SetControlValue("txtDbName", _config.Get("DATABASE", "db_name", "ses_kayit_db"));
            SetControlValue("txtDbUsername", _config.Get("DATABASE", "db_username", "root"));
            SetControlValue("txtDbPassword", _config.Get("DATABASE", "db_password", ""));

            SetControlValue("txtCentralHost", _config.Get("CENTRAL", "telnet_host", ""));
            SetControlValue("txtCentralPort", _config.Get("CENTRAL", "telnet_port", "23"));
            SetControlValue("txtCentralUsername", _config.Get("CENTRAL", "telnet_username", ""));
            SetControlValue("txtCentralPassword", _config.Get("CENTRAL", "telnet_password", ""));

            SetControlValue("txtTelnetHost", _config.Get("TELNET", "host", ""));
            SetControlValue("txtTelnetPort", _config.Get("TELNET", "port", "6016"));

            SetControlValue("txtRecordingsFolder", _config.Get("PATHS", "recordings_folder", "recordings"));
            SetControlValue("txtLogsFolder", _config.Get("PATHS", "logs_folder", "logs"));

            SetControlValue("txtCheckInterval", _config.Get("SETTINGS", "check_interval", "300"));
            SetControlValue("txtReconnectInterval", _config.Get("SETTINGS", "reconnect_interval", "30"));
            SetControlValue("cmbLogLevel", _config.Get("SETTINGS", "log_level", "INFO"));

            // Taken from the filled controls rather than the raw file, so the later comparison is
            // made against the same representation, for example "true"/"false" for the checkbox.
            _formSnapshotAfterLoad = BuildFormValuesFingerprint();
        }

        /// <summary>
        /// Builds one string from the same 21 controls in a fixed order, joined with a separator so
        /// field boundaries stay distinct. For example, the ports "12" and "3" do not join to the
        /// same string as "1" and "23". Passwords are included, so editing only a password still
        /// counts as a change.
        /// </summary>
        private string BuildFormValuesFingerprint()
        {
            return string.Join("\u001e", new[]
            {
                GetControlValue("txtPop3Server"), GetControlValue("txtPop3Port"), GetControlValue("txtPop3Username"),
                GetControlValue("txtPop3Password"), GetControlValue("chkUseSsl"),
                GetControlValue("txtDbHost"), GetControlValue("txtDbPort"), GetControlValue("txtDbName"),
                GetControlValue("txtDbUsername"), GetControlValue("txtDbPassword"),
                GetControlValue("txtCentralHost"), GetControlValue("txtCentralPort"), GetControlValue("txtCentralUsername"),
                GetControlValue("txtCentralPassword"), GetControlValue("txtTelnetHost"), GetControlValue("txtTelnetPort"),
                GetControlValue("txtRecordingsFolder"), GetControlValue("txtLogsFolder"),
                GetControlValue("txtCheckInterval"), GetControlValue("txtReconnectInterval"), GetControlValue("cmbLogLevel")
            });
        }

        /// <summary>
        /// A missing control is ignored without error.
        /// </summary>
        private void SetControlValue(string name, object value)
        {
            var control = FindControlRecursive(this, name);
            if (control == null) return;

            // A checkbox is ticked only when the value is a boxed bool true; any other value,
            // including the string "true", leaves it cleared.
            if (control is TextBox textBox)
                textBox.Text = value?.ToString() ?? "";
            else if (control is CheckBox checkBox)
                checkBox.Checked = value is bool b && b;
            else if (control is ComboBox comboBox)
                comboBox.Text = value?.ToString() ?? "";
        }

        /// <summary>
        /// Depth-first search that returns the first control whose Name matches, checking each
        /// child before that child's descendants, or null when nothing matches.
        /// </summary>
        private Control? FindControlRecursive(Control parent, string name)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Name == name)
                    return child;

                var found = FindControlRecursive(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The checkbox maps to lowercase "true"/"false", which is the text written for use_ssl. A
        /// missing or unhandled control yields an empty string.
        /// </summary>
        private string GetControlValue(string name)
        {
            var control = FindControlRecursive(this, name);
            if (control == null) return "";

            if (control is TextBox textBox)
                return textBox.Text;
            if (control is CheckBox checkBox)
                return checkBox.Checked ? "true" : "false";
            if (control is ComboBox comboBox)
                return comboBox.Text;
            return "";
        }

        /// <summary>
        /// Compares the fingerprint, merges the form into the file's current content, writes the
        /// file, then either restarts services or only reports success. The form closes only after
        /// all of that succeeds.
        /// </summary>
        private void BtnSave_Click(object? sender, EventArgs e)
        {
            try
            {
                // Computed before anything is written. Ordinal comparison means a change of letter
                // case alone, such as "Localhost", counts as a change.
                bool userSubstantiveChange = !string.Equals(
                    BuildFormValuesFingerprint(),
                    _formSnapshotAfterLoad,
                    StringComparison.Ordinal);

                // Mevcut config dosyasını oku
                var lines = File.Exists(_configPath) ? File.ReadAllLines(_configPath) : Array.Empty<string>();
                // Case-insensitive at both levels, so "[mail]" or "POP3_PORT" in the file is
                // updated in place and not duplicated. The key keeps the spelling it had in the
                // file.
                var config = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                string currentSection = "";

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // A trimmed line such as "[DATABASE]" starts a section named "DATABASE". A
                    // repeated header reuses the existing inner dictionary, so its keys merge.
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        currentSection = trimmed.Substring(1, trimmed.Length - 2);
                        if (!config.ContainsKey(currentSection))
                            config[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    else if (trimmed.Contains("=") && !string.IsNullOrEmpty(currentSection))
                    {
                        // Splits at the first '=' only, so "db_password = a=b" gives key
                        // "db_password" and value "a=b".
                        var idx = trimmed.IndexOf('=');
                        var key = trimmed.Substring(0, idx).Trim();
                        var value = trimmed.Substring(idx + 1).Trim();

                        // Yorum varsa temizle
                        var commentIdx = value.IndexOf('#');
                        // Cuts the value at its first '#': "db_port = 3306 # default" keeps
                        // "3306". This applies only to values read from the file, not to values
                        // typed in the form.
                        if (commentIdx >= 0)
                            value = value.Substring(0, commentIdx).Trim();

                        // A repeated key keeps its last value. Lines before the first header, and
                        // lines with no '=', are dropped because they never reach this assignment.
                        config[currentSection][key] = value;
                    }
                }

                // Formdaki değerleri güncelle
                UpdateConfigValue(config, "MAIL", "pop3_server", GetControlValue("txtPop3Server"));
                // Form values overwrite the matching keys. Keys that exist only in the file, such
                // as TELNET timeout, remain in the dictionary and are written back.
                UpdateConfigValue(config, "MAIL", "pop3_port", GetControlValue("txtPop3Port"));
                UpdateConfigValue(config, "MAIL", "pop3_username", GetControlValue("txtPop3Username"));
                UpdateConfigValue(config, "MAIL", "pop3_password", GetControlValue("txtPop3Password"));
                UpdateConfigValue(config, "MAIL", "use_ssl", GetControlValue("chkUseSsl"));

                UpdateConfigValue(config, "DATABASE", "db_host", GetControlValue("txtDbHost"));
                UpdateConfigValue(config, "DATABASE", "db_port", GetControlValue("txtDbPort"));
                UpdateConfigValue(config, "DATABASE", "db_name", GetControlValue("txtDbName"));
                UpdateConfigValue(config, "DATABASE", "db_username", GetControlValue("txtDbUsername"));
                UpdateConfigValue(config, "DATABASE", "db_password", GetControlValue("txtDbPassword"));

                UpdateConfigValue(config, "CENTRAL", "telnet_host", GetControlValue("txtCentralHost"));
                UpdateConfigValue(config, "CENTRAL", "telnet_port", GetControlValue("txtCentralPort"));
                UpdateConfigValue(config, "CENTRAL", "telnet_username", GetControlValue("txtCentralUsername"));
                UpdateConfigValue(config, "CENTRAL", "telnet_password", GetControlValue("txtCentralPassword"));

                UpdateConfigValue(config, "TELNET", "host", GetControlValue("txtTelnetHost"));
                UpdateConfigValue(config, "TELNET", "port", GetControlValue("txtTelnetPort"));

                UpdateConfigValue(config, "PATHS", "recordings_folder", GetControlValue("txtRecordingsFolder"));
                UpdateConfigValue(config, "PATHS", "logs_folder", GetControlValue("txtLogsFolder"));

                UpdateConfigValue(config, "SETTINGS", "check_interval", GetControlValue("txtCheckInterval"));
                UpdateConfigValue(config, "SETTINGS", "reconnect_interval", GetControlValue("txtReconnectInterval"));
                UpdateConfigValue(config, "SETTINGS", "log_level", GetControlValue("cmbLogLevel"));

                // Config dosyasını yaz
                var sb = new System.Text.StringBuilder();
                // Regenerates the file from the dictionary: a header, then "key = value" lines,
                // then a blank line for each section. Comments and other lines from the original
                // file are not carried over.
                foreach (var section in config)
                {
                    sb.AppendLine($"[{section.Key}]");
                    foreach (var item in section.Value)
                    {
                        sb.AppendLine($"{item.Key} = {item.Value}");
                    }
                    sb.AppendLine();
                }

                // The write happens before any restart, so a restart that fails still leaves the
                // new settings on disk.
                File.WriteAllText(_configPath, sb.ToString(), System.Text.Encoding.UTF8);

                if (userSubstantiveChange)
                {
                    // Shows a busy cursor and blocks input. DoEvents lets that state paint before
                    // the restart call holds the UI thread.
                    this.UseWaitCursor = true;
                    this.Enabled = false;
                    Application.DoEvents();
                    try
                    {
                        // The text returned by the restart helper is shown in the success message.
                        var restartDetail = EnvironmentRestartHelper.PerformFullRestartAfterConfigChange();
                        MessageBox.Show(
                            "Ayarlar kaydedildi.\n\n" + restartDetail + "\n\n"
                            + $"Dosya: {_configPath}",
                            "Başarılı",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                    finally
                    {
                        // Restores the form even if the restart throws. That exception then
                        // reaches the outer catch, which reports it and leaves the dialog open.
                        this.Enabled = true;
                        this.UseWaitCursor = false;
                    }
                }
                else
                {
                    MessageBox.Show(
                        "Ayarlar kaydedildi.\n\n"
                        + "Değişiklik yapılmadığı için WAMP ve SOLMERA servisleri yeniden başlatılmadı.\n\n"
                        + $"Dosya: {_configPath}",
                        "Başarılı",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                // Reached only when the write and any restart have completed without an exception.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Ayarlar kaydedilirken hata oluştu:\n\n{ex.Message}",
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates the section if it is absent, then sets or replaces the key. For example, a file
        /// with no [PATHS] section gains one on save.
        /// </summary>
        private void UpdateConfigValue(Dictionary<string, Dictionary<string, string>> config,
                                       string section, string key, string value)
        {
            if (!config.ContainsKey(section))
                config[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            config[section][key] = value;
        }

        private void BtnOpenFile_Click(object? sender, EventArgs e)
        {
            // Notepad edits are not reloaded into the form. A later Save re-reads the file,
            // keeping Notepad changes to keys the form does not manage while overwriting managed
            // keys with the form's values.
            try
            {
                // Config dosyasını Notepad'de aç
                System.Diagnostics.Process.Start("notepad.exe", _configPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Dosya açılamadı:\n\n{ex.Message}",
                    "Hata",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
