/*
 * Starts the editor dialog on an STA thread and routes UI-thread, background and startup
 * exceptions to error message boxes instead of letting the process end silently.
 */
using System;
using System.Windows.Forms;

namespace SOLMERA.ConfigEditor
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Shows the outer exception's type and message, the innermost cause from
            // GetBaseException, and the outer stack trace.
            Application.ThreadException += (s, e) =>
            {
                var main = e.Exception;
                var ie = main.GetBaseException();
                MessageBox.Show(
                    $"{main.GetType().Name}: {main.Message}\n\nEn iç hata ({ie.GetType().Name}): {ie.Message}\n\n------ Stack trace ------\n{main.StackTrace}",
                    "Hata (UI)",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            };

            // ExceptionObject is not guaranteed to be an Exception, so the cast may give null and
            // a fixed fallback text is shown.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Exception ex = e.ExceptionObject as Exception;
                MessageBox.Show(
                    ex?.ToString() ?? "(bilinmeyen)",
                    "Arka plan hatası",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            };

            // Also catches failures in the form's constructor, such as creating the settings file,
            // because the constructor runs before the message loop starts.
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ConfigEditorForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "Yapılandırma editörü çalışmadı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
