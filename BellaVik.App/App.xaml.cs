/*
 * Starts the program: builds the camera, the image and PDF scanners, the decoder, the technical
 * log and a ScanSession that confirms through UserDecision and acts through WindowsActionExecutor,
 * shows the main window and logs the start, telling the window when the log cannot be written.
 */
using System.Windows;
using BellaVik.App.Actions;
using BellaVik.App.Diagnostics;
using BellaVik.App.Scanning;
using BellaVik.Core;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace BellaVik.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        MainWindow? window = null;
        // Exporters get the chosen path, or null when the user cancels the save dialog.
        Func<string, string, string?> choosePath = (name, filter) => window!.Dispatcher.Invoke(() =>
        {
            var dialog = new SaveFileDialog { FileName = name, Filter = filter };
            return dialog.ShowDialog(window) == true ? dialog.FileName : null;
        });
        var executor = new WindowsActionExecutor(new ChromeLauncher(), new WifiConnector(), new ContactExporter(choosePath),
            new CalendarExporter(choosePath), new ProtocolLauncher(), new TextClipboard());
        var log = TechnicalLog.CreateDefault();
        window = new MainWindow(new CameraSource(), new ImageScanner(new ZxingDecoder()), new PdfScanner(new ZxingDecoder()),
            new ZxingDecoder(), new ScanSession(new OwnedDecision(() => window!), executor), log);
        window.Show();
        if (log.Write(LogModule.App, LogState.Startup, LogOutcome.Started, TimeSpan.Zero) != LogWriteStatus.Written)
            window.ShowLogUnavailable();
    }

    /// <summary>
    /// The session is a constructor argument of its window, so the window that owns the
    /// confirmation box is looked up when a plan asks for one.
    /// </summary>
    private sealed class OwnedDecision(Func<Window> owner) : IUserDecision
    {
        public Task<bool> ConfirmAsync(ActionPlan plan, CancellationToken token) => new UserDecision(owner()).ConfirmAsync(plan, token);
    }
}
