using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SOLMERA.Common;
using SOLMERA.ConfigEditor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLMERA.Tests
{
    /// <summary>
    /// Drives the real editor form under Xvfb: config.ini beside the test assembly, the form shown,
    /// buttons clicked; message boxes are closed by a timer that records what they said.
    /// </summary>
    public class EditorTests
    {
        private const string Config = @"[MAIL]
pop3_server = pop.otel.example
pop3_port = 110
pop3_username = resepsiyon
pop3_password = gizli123
use_ssl = false

[DATABASE]
db_host = db.otel.local
db_port = 3307
db_name = otel_db
db_username = solmera
db_password = dbsifre
extra_key = keep me

[CENTRAL]
telnet_host = 127.0.0.1
telnet_port = 2323
telnet_username = admin
telnet_password = santral

[PATHS]
recordings_folder = /srv/recordings
logs_folder = /srv/logs  # yorum

[SETTINGS]
reconnect_interval = 15
log_level = WARNING

[EXTRA]
foo = bar
";

        private readonly string _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
        private readonly List<string> _messages = new List<string>();

        public EditorTests()
        {
            File.WriteAllText(_configPath, Config);
        }

        [Fact]
        public void LoadShowsTheFileValuesAndDefaults()
        {
            using (var form = new ConfigEditorForm())
            {
                Assert.Equal(new[] { "Mail Ayarları", "Veritabanı", "Santral Bağlantısı", "Klasör Yolları", "Genel Ayarlar" },
                    Find<TabControl>(form, c => true).TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal("pop.otel.example", Field(form, "txtPop3Server").Text);
                Assert.Equal("gizli123", Field(form, "txtPop3Password").Text);
                Assert.False(Find<CheckBox>(form, c => c.Name == "chkUseSsl").Checked);
                Assert.Equal("db.otel.local", Field(form, "txtDbHost").Text);
                Assert.Equal("3307", Field(form, "txtDbPort").Text);
                Assert.Equal("santral", Field(form, "txtCentralPassword").Text);
                Assert.Equal("/srv/logs", Field(form, "txtLogsFolder").Text);
                Assert.Equal("15", Field(form, "txtReconnectInterval").Text);
                Assert.Equal("WARNING", Find<ComboBox>(form, c => c.Name == "cmbLogLevel").Text);
                // Absent keys and the absent TELNET section show the code's defaults.
                Assert.Equal("300", Field(form, "txtCheckInterval").Text);
                Assert.Equal("6016", Field(form, "txtTelnetPort").Text);
                Assert.Equal("", Field(form, "txtTelnetHost").Text);
            }
        }

        [Fact]
        public void UseSslTrueTicksTheBox()
        {
            File.WriteAllText(_configPath, Config.Replace("use_ssl = false", "use_ssl = True"));
            using (var form = new ConfigEditorForm())
            {
                Assert.True(Find<CheckBox>(form, c => c.Name == "chkUseSsl").Checked);
            }
        }

        [Fact]
        public void SaveWritesChangesKeepsOtherKeysRestartsServicesAndCloses()
        {
            var form = Show();
            Field(form, "txtDbHost").Text = "10.0.0.5";
            Find<CheckBox>(form, c => c.Name == "chkUseSsl").Checked = true;

            Click(form, "Kaydet");

            Assert.True(form.IsDisposed);
            var saved = new ConfigReader(_configPath);
            Assert.Equal("10.0.0.5", saved.Get("DATABASE", "db_host", null));
            Assert.True(saved.GetBool("MAIL", "use_ssl", false));
            Assert.Equal("keep me", saved.Get("DATABASE", "extra_key", null));
            Assert.Equal("bar", saved.Get("EXTRA", "foo", null));
            Assert.Equal("6016", saved.Get("TELNET", "port", null));
            var message = Assert.Single(_messages);
            Assert.Contains("Ayarlar kaydedildi.", message);
            Assert.Contains("wampmysqld64 yeniden başlatıldı.", message);
            Assert.Contains("SOLMERACDRService yeniden başlatıldı.", message);
            Assert.Contains(_configPath, message);
        }

        [Fact]
        public void SaveWithoutChangesRewritesTheFileButRestartsNothing()
        {
            var form = Show();

            Click(form, "Kaydet");

            Assert.True(form.IsDisposed);
            Assert.Contains("[EXTRA]", File.ReadAllText(_configPath));
            Assert.DoesNotContain("# yorum", File.ReadAllText(_configPath));
            var message = Assert.Single(_messages);
            Assert.Contains("Değişiklik yapılmadığı için WAMP ve SOLMERA servisleri yeniden başlatılmadı.", message);
            Assert.DoesNotContain("yeniden başlatıldı.", message);
        }

        [Fact]
        public void ShowPasswordUnmasksAndMasks()
        {
            using (var form = Show())
            {
                var password = Field(form, "txtPop3Password");
                var show = Find<CheckBox>(form, c => c.Text == "Şifreyi göster");
                Assert.True(password.UseSystemPasswordChar);
                show.Checked = true;
                Assert.False(password.UseSystemPasswordChar);
                show.Checked = false;
                Assert.True(password.UseSystemPasswordChar);
            }
        }

        [Fact]
        public void OpenFileHandsTheConfigPathToNotepad()
        {
            var dir = ScriptDir("notepad.exe", "echo \"$1\" > \"$(dirname \"$0\")/received.txt\"");
            var received = Path.Combine(dir, "received.txt");
            using (var form = Show())
            {
                WithPath(dir + ":" + Environment.GetEnvironmentVariable("PATH"), () => Click(form, "Dosyayı Aç"));
                for (int i = 0; i < 50 && !File.Exists(received); i++)
                    Thread.Sleep(100);
                Assert.Equal(_configPath, File.ReadAllText(received).Trim());
                Assert.Empty(_messages);
            }
        }

        [Fact]
        public void OpenFileWithoutNotepadShowsTheError()
        {
            using (var form = Show())
            {
                WithPath("/usr/bin:/bin", () => Click(form, "Dosyayı Aç"));
                Assert.Contains("Dosya açılamadı", Assert.Single(_messages));
            }
        }

        [Fact]
        public void CancelClosesWithoutWriting()
        {
            var before = File.ReadAllText(_configPath);
            var form = Show();
            Field(form, "txtDbHost").Text = "changed";

            Click(form, "İptal");

            Assert.True(form.IsDisposed);
            Assert.Equal(before, File.ReadAllText(_configPath));
            Assert.Empty(_messages);
        }

        [Fact]
        public void RestartReportsAServiceThatNetCouldNotRestart()
        {
            var dir = ScriptDir("net.exe",
                "[ \"$2\" = wampapache64 ] && [ \"$1\" = start ] && { echo 'System error 5 has occurred.'; echo; echo 'Access is denied.'; exit 2; }\nexit 0");
            string result = null;

            WithPath(dir + ":" + Environment.GetEnvironmentVariable("PATH"),
                () => result = EnvironmentRestartHelper.PerformFullRestartAfterConfigChange());

            Assert.Equal(new[]
            {
                "wampmysqld64 yeniden başlatıldı.",
                "wampapache64 yeniden başlatılamadı: System error 5 has occurred. Access is denied.",
                "SOLMERACDRService yeniden başlatıldı."
            }, result.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        private ConfigEditorForm Show()
        {
            var form = new ConfigEditorForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Clicks while a timer closes every other open form (the message boxes), recording their text.
        /// </summary>
        private void Click(Form form, string buttonText)
        {
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var open in Application.OpenForms.Cast<Form>().ToList().Where(f => f != form))
                    {
                        var text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        _messages.Add((string)text?.GetValue(open) ?? open.Text);
                        open.Close();
                    }
                };
                timer.Start();
                Find<Button>(form, b => b.Text == buttonText).PerformClick();
            }
        }

        private static void WithPath(string path, Action action)
        {
            var old = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", path);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", old);
            }
        }

        /// <summary>
        /// A new folder holding one executable shell script, to put first on PATH.
        /// </summary>
        private static string ScriptDir(string name, string body)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solmera-" + Guid.NewGuid())).FullName;
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            System.Diagnostics.Process.Start("chmod", $"+x {path}").WaitForExit();
            return dir;
        }

        private static TextBox Field(Control parent, string name) => Find<TextBox>(parent, c => c.Name == name);

        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T candidate && match(candidate))
                    return candidate;
                var found = Find(child, match);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
