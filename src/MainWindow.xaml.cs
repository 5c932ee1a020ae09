/*
 * Drives a terminal-style WPF window that picks one of four paths on load: uninstall,
 * update-then-launch, launch an existing install, or a fresh install. It chooses by the
 * constructor's mode and by InstallerService checks on the current executable. Each operation goes
 * through InstallerService, which reports back through a Progress callback that appends lines and
 * moves a progress bar. The _operationStarted flag stops a second install or uninstall from
 * starting while one runs. Every awaited delay uses a lifetime token that is cancelled when the
 * window closes. After a failed install a prompt reappears, and pressing Enter on an empty line
 * retries.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalneRa.Bootstrapper;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancelled and disposed in MainWindow_Closed, so delays and service calls started with its
    /// token end when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly InstallerService _installerService = new();
    private readonly BootstrapperMode _mode;
    private readonly string _currentExecutablePath;
    /// <summary>
    /// Gates Enter handling and click-to-focus. Only ActivatePromptAsync sets it true, after its
    /// delay; SetPrompt and each operation start reset it.
    /// </summary>
    private bool _acceptingPromptInput;
    /// <summary>
    /// Guards both Begin methods against reentry. It is cleared on cancellation or failure so that
    /// a retry can run.
    /// </summary>
    private bool _operationStarted;
    /// <summary>
    /// HandleProgress compares each message with this so a repeated report of the same text adds no
    /// new line.
    /// </summary>
    private string? _lastProgressMessage;
    /// <summary>
    /// Kept so that ProgressShell_SizeChanged can redraw the bar at the current value when the
    /// width changes.
    /// </summary>
    private double _lastProgressPercent;
    /// <summary>
    /// Each ActivatePromptAsync call takes the next number. A call whose number is no longer the
    /// latest after its delay does nothing, so only the newest activation enables input.
    /// </summary>
    private int _promptActivationRevision;

    public MainWindow(BootstrapperMode mode)
    {
        _mode = mode;
        // Falls back to the main module's file name and then to empty. The service uses it to tell
        // whether the installed launcher itself is the one running.
        _currentExecutablePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    /// <summary>
    /// Async void handler: the startup decision runs once the window has loaded, and control
    /// returns to WPF at the first await.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e) =>
        await RunStartupFlowAsync();

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }

    private async Task RunStartupFlowAsync()
    {
        // Uninstall mode skips every install check.
        if (_mode == BootstrapperMode.Uninstall)
        {
            TitleStatusText.Text = "Подготавливаем удаление...";
            AppendLine("Сервис удаления ZalneRa активен.");
            AppendLine("Удаляем установленный ZalneRa.");
            await BeginUninstallAsync();
            return;
        }

        TitleStatusText.Text = "Подготавливаем установку...";
        AppendLine("Установщик ZalneRa запущен.");
        AppendLine("Проверяем клиент.");

        var existingInstall = _installerService.HasExistingInstall();
        var launchedFromInstalledClient = InstallerService.IsInstalledLauncherInvocation(_currentExecutablePath);

        // The installed copy was started as a launcher, so it goes through InstallOrUpdateAsync to
        // check for an update before the client starts.
        if (existingInstall && launchedFromInstalledClient)
        {
            AppendLine("Найдена установленная версия. Проверяем обновление и запускаем клиент.");
            await BeginInstallOrUpdateAsync();
            return;
        }

        // An install exists but a different copy is running: start the installed client instead of
        // reinstalling.
        if (existingInstall)
        {
            AppendLine("ZalneRa уже установлен.");
            await LaunchExistingInstallAndCloseAsync();
            return;
        }

        // Nothing is installed, so installation starts without waiting for input.
        AppendLine("Установленной версии не найдено.");
        AppendLine("Начинаем установку автоматически.");
        await BeginInstallOrUpdateAsync();
    }

    private async Task LaunchExistingInstallAndCloseAsync()
    {
        try
        {
            TitleStatusText.Text = "Запускаем установленный ZalneRa...";

            // A false result or a launch failure falls through to a full install instead of leaving
            // the window idle.
            if (_installerService.TryLaunchExistingInstall(out var version))
            {
                AppendLine(string.IsNullOrWhiteSpace(version)
                    ? "Запущен установленный ZalneRa."
                    : $"Запущен ZalneRa {version}.");

                AppendLine("Установщик завершает работу.");
                // A short pause keeps the last lines readable before closing; closing the window
                // first ends the pause through the token.
                await Task.Delay(600, _lifetimeCancellation.Token);
                Close();
                return;
            }

            AppendLine("Не удалось найти установленный клиент. Переходим к установке.");
            await BeginInstallOrUpdateAsync();
        }
        catch (OperationCanceledException)
        {
            // The window was closed during the pause; it is already going away.
        }
        catch (Exception exception)
        {
            AppendLine($"Не удалось запустить установленный клиент: {exception.Message}");
            await BeginInstallOrUpdateAsync();
        }
    }

    private async Task BeginInstallOrUpdateAsync()
    {
        // Ignores a second request, such as another Enter press, while an install is running.
        if (_operationStarted)
        {
            return;
        }

        _operationStarted = true;
        // Input is disabled and the prompt hidden before awaiting, so keystrokes during the run
        // cannot start another attempt.
        _acceptingPromptInput = false;
        PromptRow.Visibility = Visibility.Collapsed;
        ProgressShell.Visibility = Visibility.Visible;

        try
        {
            var result = await _installerService.InstallOrUpdateAsync(
                _currentExecutablePath,
                new Progress<InstallerProgress>(HandleProgress),
                _lifetimeCancellation.Token);

            AppendLine(result.Updated
                ? $"ZalneRa {result.Version} готов."
                : $"ZalneRa {result.Version} уже актуален.");

            AppendLine("Запуск завершён.");
            TitleStatusText.Text = "Готово.";
            // The pause is inside the try, so closing during it lands in the cancellation branch.
            await Task.Delay(800, _lifetimeCancellation.Token);
            Close();
        }
        catch (OperationCanceledException)
        {
            AppendLine("Установка отменена.");
            TitleStatusText.Text = "Отменено.";
            ProgressShell.Visibility = Visibility.Collapsed;
            // Reset so the install can be started again.
            _operationStarted = false;
        }
        catch (Exception exception)
        {
            AppendLine($"Ошибка: {exception.Message}");
            TitleStatusText.Text = "Сбой установки.";
            ProgressShell.Visibility = Visibility.Collapsed;
            _operationStarted = false;
            // Shows an empty prompt and schedules its activation; an empty Enter then calls
            // BeginInstallOrUpdateAsync again.
            SetPrompt("[ готово ] >", string.Empty, acceptingPromptInput: true);
        }
    }

    /// <summary>
    /// Follows the install flow, but a failure shows no prompt, so this window offers no retry.
    /// </summary>
    private async Task BeginUninstallAsync()
    {
        if (_operationStarted)
        {
            return;
        }

        _operationStarted = true;
        _acceptingPromptInput = false;
        PromptRow.Visibility = Visibility.Collapsed;
        ProgressShell.Visibility = Visibility.Visible;

        try
        {
            await _installerService.UninstallAsync(
                _currentExecutablePath,
                new Progress<InstallerProgress>(HandleProgress),
                _lifetimeCancellation.Token);

            AppendLine("ZalneRa удалён.");
            TitleStatusText.Text = "Удаление завершено.";
            await Task.Delay(800, _lifetimeCancellation.Token);
            Close();
        }
        catch (OperationCanceledException)
        {
            AppendLine("Удаление отменено.");
            TitleStatusText.Text = "Отменено.";
            ProgressShell.Visibility = Visibility.Collapsed;
            _operationStarted = false;
        }
        catch (Exception exception)
        {
            AppendLine($"Ошибка: {exception.Message}");
            TitleStatusText.Text = "Сбой удаления.";
            ProgressShell.Visibility = Visibility.Collapsed;
            _operationStarted = false;
        }
    }

    /// <summary>
    /// Reports with messages "A", "A", "B" add two lines, because a message equal to the previous
    /// one is skipped. A report without a percent leaves the bar unchanged.
    /// </summary>
    private void HandleProgress(InstallerProgress progress)
    {
        if (!string.IsNullOrWhiteSpace(progress.Message) &&
            !string.Equals(progress.Message, _lastProgressMessage, StringComparison.Ordinal))
        {
            AppendLine(progress.Message);
            TitleStatusText.Text = progress.Message;
            _lastProgressMessage = progress.Message;
        }

        if (progress.Percent is { } percent)
        {
            UpdateProgress(percent);
        }
    }

    private void AppendLine(string text)
    {
        // Each message becomes a new TextBlock, and the panel only grows.
        TerminalLinesPanel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(156, 255, 172)),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        });

        // Keeps the newest line in view.
        TerminalScrollViewer.ScrollToEnd();
    }

    private void SetPrompt(string prompt, string currentValue, bool acceptingPromptInput)
    {
        PromptText.Text = prompt;
        PromptRow.Visibility = Visibility.Visible;
        // Input stays off even when acceptingPromptInput is true, until ActivatePromptAsync
        // enables it after its delay.
        _acceptingPromptInput = false;
        TerminalInput.Text = currentValue;
        if (acceptingPromptInput)
        {
            _ = ActivatePromptAsync();
        }
    }

    private async Task ActivatePromptAsync()
    {
        // Two calls within 500 ms take revisions 1 and 2; after the delay the first sees 2 and
        // returns.
        var revision = ++_promptActivationRevision;
        await Task.Delay(500, _lifetimeCancellation.Token);

        // Also stops if an operation began during the delay or the window is no longer loaded.
        if (revision != _promptActivationRevision || _operationStarted || !IsLoaded)
        {
            return;
        }

        _acceptingPromptInput = true;
        // Focus is queued at Background priority, after pending dispatcher work, and the caret
        // goes to the end of the text.
        await Dispatcher.InvokeAsync(() =>
        {
            TerminalInput.Focus();
            TerminalInput.CaretIndex = TerminalInput.Text.Length;
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UpdateProgress(double percent)
    {
        // A value of 120 becomes 100 and -5 becomes 0; the "0" format rounds, so 42.6 shows as
        // "43%".
        var clamped = Math.Clamp(percent, 0, 100);
        _lastProgressPercent = clamped;
        ProgressText.Text = $"{clamped:0}%";
        // Width is 0 before layout; the stored percent is applied later by
        // ProgressShell_SizeChanged.
        if (ProgressShell.ActualWidth <= 0)
        {
            return;
        }

        // A width of 400 at 25% gives a fill width of 100.
        ProgressFill.Width = Math.Max(0, ProgressShell.ActualWidth * (clamped / 100d));
    }

    private async void TerminalInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || !_acceptingPromptInput)
        {
            return;
        }

        // Marked handled so the TextBox does not process Enter itself.
        e.Handled = true;
        var response = TerminalInput.Text.Trim();
        TerminalInput.Clear();
        // Only an empty line starts the install. Any other text is echoed and starts nothing.
        if (string.IsNullOrWhiteSpace(response))
        {
            AppendLine("[ готово ] >");
            await BeginInstallOrUpdateAsync();
            return;
        }
        else
        {
            AppendLine($"[ готово ] > {response}");
            AppendLine("Установка запускается автоматически.");
        }
    }

    private void TerminalSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_acceptingPromptInput)
        {
            TerminalInput.Focus();
            TerminalInput.CaretIndex = TerminalInput.Text.Length;
        }
    }

    /// <summary>
    /// Rescales the fill to the new width at the stored percent.
    /// </summary>
    private void ProgressShell_SizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateProgress(_lastProgressPercent);

    /// <summary>
    /// The window draws its own title bar, so dragging it moves the window.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        DragMove();

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) =>
        Close();
}
