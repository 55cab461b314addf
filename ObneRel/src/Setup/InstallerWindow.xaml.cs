/*
 * Drives a three-screen installer window: choice, work and result. The constructor chooses
 * install, maintain or remove mode from the uninstall flag and the installed version. SetupChoice
 * fills the step-0 texts for that mode, and ShowStep then sets which screen, step markers and
 * buttons are visible. OnPrimary runs Installer.InstallAsync or UninstallAsync, feeding a progress
 * callback that updates the bar. On failure it drops back to step 0 with the error shown.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneRel.Setup;

public partial class InstallerWindow : Window
{
    // цвета фиксированные, как у установщика (у программы темы, а у установщика — его лицо)
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(242, 181, 58));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(58, 61, 69));
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(46, 49, 55));
    private static readonly Brush Text = new SolidColorBrush(Color.FromRgb(237, 235, 230));
    private static readonly Brush Text3 = new SolidColorBrush(Color.FromRgb(201, 199, 193));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(140, 143, 150));
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(21, 18, 10));
    private static readonly Brush Coral = new SolidColorBrush(Color.FromRgb(240, 113, 103));

    /// <summary>
    /// Passed to Installer.InstallAsync; the five-minute timeout applies to each request made
    /// through it.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly Mode _mode;
    private readonly Version? _installed;
    private int _step;                  // 0 — выбор, 1 — работа, 2 — готово
    /// <summary>
    /// Decides in OnPrimary and ShowStep whether the work step uninstalls or installs; set by
    /// Remove mode or by the remove option.
    /// </summary>
    private bool _removing;

    // режим окна задаётся до того, как пользователь хоть что-то увидел
    private enum Mode { Install, Maintain, Remove }

    public InstallerWindow(bool uninstall = false)
    {
        InitializeComponent();
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico")); } catch { }

        _installed = Installer.InstalledVersion();
        // The uninstall flag wins; otherwise any detected installed version means Maintain, and
        // none means Install.
        _mode = uninstall ? Mode.Remove : _installed != null ? Mode.Maintain : Mode.Install;
        SetupChoice();
        ShowStep(0);
    }

    private void OnDrag(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    /// <summary>Выбор на шаге 0: заголовки и кнопки под режим окна.</summary>
    private void SetupChoice()
    {
        var here = Installer.ThisVersion.ToString(3);
        // только удалить: один вопрос без меню
        if (_mode == Mode.Remove)
        {
            Title = WindowTitle.Text = "Удаление OBNEREL";
            MaintainTitle.Text = "Удалить OBNEREL?";
            MaintainSub.Text = "Программа, ярлыки и автозапуск будут удалены с этого компьютера.";
            Options.Visibility = Visibility.Collapsed;
            WipeData.Visibility = Visibility.Visible;
            _removing = true;
            return;
        }
        // Install mode keeps the step-0 texts unchanged; only Maintain with a known installed
        // version gets version-specific wording.
        if (_mode != Mode.Maintain || _installed == null) return;

        var there = _installed.ToString(3);
        var cmp = ThreePart(Installer.ThisVersion).CompareTo(ThreePart(_installed));
        MaintainSub.Text = cmp == 0 ? $"Установлена версия {there} — такая же, как в этом установщике."
            : cmp > 0 ? $"Установлена версия {there}, в этом установщике — {here}."
            : $"Установлена версия {there}, а в этом установщике старее — {here}.";
        // A positive cmp means this installer is newer. ShowStep reuses this text as the primary
        // button verb in Maintain mode, so SetupChoice must run before the first ShowStep.
        OptReinstallTitle.Text = cmp > 0 ? "Обновить до " + here : cmp == 0 ? "Переустановить" : "Вернуть версию " + here;
    }

    private void OnOptionChanged(object s, RoutedEventArgs e)
    {
        // The handler can fire while the window is still being built, before PrimaryBtn exists, so
        // it does nothing until initialization is done.
        if (!IsInitialized || PrimaryBtn == null) return;
        _removing = OptRemove.IsChecked == true;
        WipeData.Visibility = _removing ? Visibility.Visible : Visibility.Collapsed;
        // Redraws step 0 so the button verb, note and coral colour follow the newly chosen option.
        if (_step == 0) ShowStep(0);
    }

    /// <summary>Один экран видим; заголовок и основная кнопка — под экран.</summary>
    private void ShowStep(int step)
    {
        _step = step;
        var maintain = _mode != Mode.Install;
        Welcome.Visibility = step == 0 && !maintain ? Visibility.Visible : Visibility.Collapsed;
        Maintain.Visibility = step == 0 && maintain ? Visibility.Visible : Visibility.Collapsed;
        Installing.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Done.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step2Text.Text = _removing ? "Удаление" : "Установка";

        PaintStep(Step1, Step1Num, Step1Text, 0, step);
        PaintStep(Step2, Step2Num, Step2Text, 1, step);
        PaintStep(Step3, Step3Num, Step3Text, 2, step);
        Line1.Background = step > 0 ? Amber : Line;
        Line2.Background = step > 1 ? Amber : Line;

        var verb = _mode == Mode.Install ? "Установить" : _removing ? "Удалить" : OptReinstallTitle.Text;
        Note.Text = step == 0 && !_removing ? "Нажимая «" + verb + "», вы принимаете лицензию." : "";
        SecondaryBtn.Visibility = step == 2 ? Visibility.Collapsed : Visibility.Visible;
        // During work the secondary and close buttons are disabled, and OnCancel also ignores step
        // 1, so the window is not closed mid-operation from those controls.
        SecondaryBtn.IsEnabled = step != 1;
        PrimaryBtn.Visibility = step == 1 ? Visibility.Collapsed : Visibility.Visible;
        PrimaryBtn.Content = step == 0 ? verb : "Завершить";
        PrimaryBtn.Background = step == 0 && _removing ? Coral : Amber;
        CloseBtn.IsEnabled = step != 1;

        if (step == 1)
        {
            WorkTitle.Text = _removing ? "Удаляем…" : "Устанавливаем…";
            WorkSub.Text = _removing ? "Несколько секунд. Ничего нажимать не нужно."
                                     : "Около минуты. Ничего нажимать не нужно.";
        }
        if (step == 2)
        {
            DoneTitle.Text = _removing ? "OBNEREL удалён" : "Готово!";
            DoneSub.Visibility = _removing ? Visibility.Visible : Visibility.Collapsed;
            // This line only matters after removal, because DoneSub is hidden otherwise.
            DoneSub.Text = WipeData.IsChecked == true
                ? "Ваши данные тоже удалены. Музыка в ваших папках осталась на месте."
                : "Настройки и вход сохранены — если установите снова, всё будет на месте.";
            OpenNow.Visibility = _removing ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void PaintStep(Border circle, TextBlock num, TextBlock label, int i, int cur)
    {
        // With cur = 1, marker 0 is filled with a check, marker 1 is outlined and bold as the
        // current step, and marker 2 stays muted.
        var done = i < cur; var now = i == cur;
        circle.Background = done ? Amber : Brushes.Transparent;
        circle.BorderBrush = done || now ? Amber : Dim;
        num.Text = done ? "✓" : (i + 1).ToString();
        num.Foreground = done ? Ink : now ? Text : Muted;
        label.Foreground = now ? Text : done ? Text3 : Muted;
        label.FontWeight = now ? FontWeights.SemiBold : FontWeights.Normal;
    }

    // ---------- действия ----------

    private async void OnPrimary(object s, RoutedEventArgs e)
    {
        if (_step == 2)
        {
            if (!_removing && OpenNow.IsChecked == true)
                Process.Start(new ProcessStartInfo(Installer.InstalledExe) { UseShellExecute = false });
            Close();
            return;
        }

        ShowStep(1);
        // Progress<T> captures the UI synchronization context here, so the callbacks below can
        // touch controls even when the installer reports from another thread.
        var progress = new Progress<(int pct, string doing)>(p =>
        {
            Doing.Text = p.doing;
            Pct.Text = p.pct + "%";
            // Width is the parent track's width scaled by percent; e.g. a 400-pixel track at 25%
            // gives 100 pixels.
            Bar.Width = Math.Max(0, ((FrameworkElement)Bar.Parent).ActualWidth * p.pct / 100.0);
            // The hint appears only while the current action text mentions WebView2.
            NoteBox.Visibility = p.doing.Contains("WebView2") ? Visibility.Visible : Visibility.Collapsed;
            NoteText.Text = "Если Windows спросит разрешение на установку компонента Microsoft — нажмите «Да».";
        });

        try
        {
            if (_removing) await Installer.UninstallAsync(progress, WipeData.IsChecked == true);
            else await Installer.InstallAsync(progress, _http);
            ShowStep(2);
        }
        catch (Exception ex)
        {
            if (!_removing) ObneRel.Core.Log.Error("install failed", ex);
            // ShowStep(0) clears Note, so the error text must be set after it.
            ShowStep(0);
            Note.Text = (_removing ? "Не получилось удалить: " : "Не получилось установить: ") + ex.Message;
        }
    }

    private void OnCancel(object s, RoutedEventArgs e) { if (_step != 1) Close(); }

    /// <summary>
    /// Version.Build is -1 when only two parts were given; clamping to 0 makes 1.2 compare equal to
    /// 1.2.0.
    /// </summary>
    internal static Version ThreePart(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));
}
