using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZenriTra.Core;
using ZenriTra.Ocr;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.ViewModels;
using ZenriTra.Shell.Rating;
using ZenriTra.Shell.Settings;
using Microsoft.Win32;

namespace ZenriTra.Shell;

public partial class MainWindow : Window
{
    /// <summary>
    /// The latest preview render. Exposed so a test can await it rather than assert while
    /// that render is still in flight.
    /// </summary>
    internal Task PreviewRender { get; private set; } = Task.CompletedTask;
    private MainViewModel? _vm;
    /// <summary>
    /// Created on the first RatingArmed and reused afterwards; it is only enabled while a rating
    /// ask is pending.
    /// </summary>
    private DispatcherTimer? _ratingWait;  // restarted by every user action; fires once they stop
    private bool _closeApproved;          // set once the user has been asked and agreed
    private KeyDatesWindow? _keyDates;    // the single Key dates window; null while it is closed
    /// <summary>
    /// Compared after each await; a mismatch means the result belongs to an older selection.
    /// </summary>
    private int _previewRequest;          // the latest render; older ones are discarded

    public MainWindow()
    {
        InitializeComponent();
        FlowDirection = UiLanguage.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // The data context is assigned after the window is constructed.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooks the previous view model first, so a replaced one no longer drives this window or
        // keeps it alive.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.RatingArmed -= OnRatingArmed;
        }
        _vm = DataContext as MainViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.RatingArmed += OnRatingArmed;
        }
    }

    // Starts the quiet period: the rating dialog waits until this elapses without a user action.
    private void OnRatingArmed(object? sender, EventArgs e)
    {
        // Background priority lets the tick wait behind pending input and rendering.
        _ratingWait ??= new DispatcherTimer(RatingPolicy.IdleBeforeAsk, DispatcherPriority.Background,
            OnRatingQuiet, Dispatcher) { IsEnabled = false };
        // Stop then Start resets the interval, so each new arming begins a full quiet period.
        _ratingWait.Stop();
        _ratingWait.Start();
    }

    /// <summary>Every user action starts the wait again, however small it is.</summary>
    private void RestartRatingWait()
    {
        // Nothing is pending when the timer is missing or stopped, so input then has no effect.
        if (_ratingWait is not { IsEnabled: true }) return;
        _ratingWait.Stop();
        _ratingWait.Start();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e) { RestartRatingWait(); base.OnPreviewKeyDown(e); }
    protected override void OnPreviewMouseDown(MouseButtonEventArgs e) { RestartRatingWait(); base.OnPreviewMouseDown(e); }
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e) { RestartRatingWait(); base.OnPreviewMouseWheel(e); }

    private void OnRatingQuiet(object? sender, EventArgs e)
    {
        // Stopped at once so this fires only once per arming; a later RatingArmed has to start it
        // again.
        _ratingWait?.Stop();
        // Never interrupt mid-task, and never over another open window.
        if (IsActive && OwnedWindows.Count == 0) _vm?.RatingIdle();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SelectedField))
            PreviewRender = RenderPreviewAsync(_vm?.SelectedField, _vm?.SelectedDocument);
        else if (e.PropertyName == nameof(MainViewModel.SelectedDocument))
            RestoreListSelection();
    }

    /// <summary>
    /// The document list's own select-on-click is unreliable here: when the click lands on a
    /// cell the DataGrid components above seize the gesture, the row is left looking
    /// selected while the view model still holds the previous document. Re-applying the
    /// selection once the UI has settled asks the list to write back what is already true,
    /// so the list and the view model always agree. Posted at Background priority so the
    /// click itself is never interpreted while its own selection change is on the stack.
    /// </summary>
    private void RestoreListSelection()
    {
        var doc = _vm?.SelectedDocument;
        if (doc is null) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_vm?.SelectedDocument != doc) return;  // the user has moved on since
            var i = DocList.Items.IndexOf(doc);
            if (i >= 0 && DocList.SelectedIndex != i) DocList.SelectedIndex = i;
        });
    }

    /// <summary>
    /// The common window close path: a click on the X button, Alt+F4 and File &gt; Exit
    /// all arrive here. If the app is busy, asks once; the second attempt closes as asked.
    /// </summary>
    private async void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The second Close after approval, or a window without a view model, closes with no
        // question asked.
        if (_closeApproved || _vm is null) return;  // already asked, or no view model
        // Cancel has to be set before the await; once the handler yields, the close has already
        // been decided.
        e.Cancel = true;            // hold this Close until the user has answered
        if (await _vm.RequestCloseAsync())
        {
            // Close is called again rather than changing e.Cancel, which no longer counts after
            // the await. It is posted, because the answer may already be in while this Closing
            // event is still running, and a window refuses Close inside its own Closing.
            _closeApproved = true;  // the next Close runs past this handler
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }

    internal IKeyDoor? KeyDoor { get; init; }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // The model is built just for this window. The language choice lives inside
        // it, so a language picked there cannot reach the bar's globe.
        var model = new SettingsViewModel(SettingsStore.Default, _vm.LicenseGate, null, () => _vm.CanResume)
        {
            KeyDoor = KeyDoor,
        };
        // Owner keeps the settings window centred on and above this one.
        var window = new SettingsWindow(model) { Owner = this };

        // Pressing Restart inside the window: save, close, and let the owner reopen.
        // Done through the model rather than the XAML so the path can be tested.
        bool restart = false;
        // Replaces whatever Restart the model had, so Restart pressed in this window saves first
        // and then ends the dialog.
        model.Language.Restart = () =>
        {
            model.Save();
            restart = true;
            window.Close();
        };

        // Closing without Restart still applies the settings to this window.
        window.ShowDialog();
        // Runs after ShowDialog returns whichever way the window closed, so settings apply even
        // without a Restart.
        _vm.ApplySettings(model.Current);
        // Fire-and-forget; RestartInterfaceAsync reports a busy state itself instead of throwing.
        if (restart) _ = RestartInterfaceAsync();
    }

    /// <summary>
    /// The globe button. A small menu of the languages, with Restart now under a divider,
    /// built in C# by <see cref="LanguageMenu"/>.
    /// </summary>
    private void OnGlobe(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button) return;

        // A fresh choice is built over the store on every click, so the menu always shows the
        // saved selection.
        var language = LanguageChoiceViewModel.OverStore(SettingsStore.Default);
        language.Restart = () => _ = RestartInterfaceAsync();
        // Each pick is announced; it takes effect at Restart.
        language.Picked += (_, _) => _vm?.Say(language.Feedback);

        var menu = LanguageMenu.Build(language);
        menu.PlacementTarget = button;          // hang from the globe, not the status bar
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.FlowDirection = FlowDirection;     // mirrors with the window, like everything else
        menu.IsOpen = true;
    }

    /// <summary>
    /// Restarts the interface through the one door that asks first, so a Restart pressed while
    /// work is in progress cannot cut it short. Used by the language menu and by the
    /// Restart inside the settings window.
    /// </summary>
    internal async Task RestartInterfaceAsync()
    {
        if (_vm is null) return;
        // While busy it only reports, so the user is never asked to throw away work in progress.
        if (_vm.IsBusy) { _vm.Say(Strings.Language_RestartBusy); return; }
        if (!await _vm.RequestCloseAsync()) return;
        // Marked approved before Close so OnClosing does not ask the same question a second time.
        _closeApproved = true;
        ((App)Application.Current).OpenMainWindow();
        Close();
    }

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var about = new AboutWindow(new AboutViewModel(_vm.LicenseGate, SettingsStore.Default.Load(), null,
            AboutWindow.RateLink, AboutWindow.LatestLink, AboutWindow.StoreName)) { Owner = this };
        about.ShowDialog();
    }

    private void OnKeyDates(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // The open window comes forward, left exactly as it was. A second window
        // would invite the same date to go in twice.
        if (_keyDates is { } open) { open.Activate(); return; }

        // Refreshed before the window is built, so it opens showing current data.
        _vm.KeyDates.Refresh();
        _keyDates = new KeyDatesWindow(_vm.KeyDates) { Owner = this };
        // Clearing the field on Closed lets the next click open a new window.
        _keyDates.Closed += (_, _) => _keyDates = null;
        _keyDates.Show();
    }

    private void OnAddPaymentRow(object sender, RoutedEventArgs e)
    {
        var doc = _vm?.SelectedDocument;
        if (doc is null) return;
        // The new row becomes the selection so the user can edit it straight away.
        _vm!.SelectedPayment = doc.AddPaymentRow();
    }

    private void OnRemovePaymentRow(object sender, RoutedEventArgs e)
    {
        var doc = _vm?.SelectedDocument;
        var row = _vm?.SelectedPayment;
        if (doc is null || row is null) return;
        doc.RemovePaymentRow(row);
        // The selection is cleared so it does not keep pointing at a row that has been removed.
        _vm!.SelectedPayment = null;
    }

    private void OnGenerateSchedule(object sender, RoutedEventArgs e)
    {
        var doc = _vm?.SelectedDocument;
        if (doc is null) return;

        var window = new GeneratorWindow(new GeneratorViewModel()) { Owner = this };
        // Rows are applied only after Generate succeeded; Cancel leaves the table as it was.
        if (window.ShowDialog() == true && window.Result is { } rows)
            doc.ApplyGeneratedRows(rows);
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) DropOverlay.Visibility = Visibility.Visible;
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        bool ok = e.Data.GetDataPresent(DataFormats.FileDrop);
        // Anything other than files is refused, so the cursor shows that a drop is not allowed.
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        if (ok && DropOverlay.Visibility != Visibility.Visible) DropOverlay.Visibility = Visibility.Visible;
        // Handled so the Effects set here are the ones the drag source sees.
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // The overlay is hidden first, even for drops that are then ignored.
        DropOverlay.Visibility = Visibility.Collapsed;
        if (_vm is null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // FileDrop data holds an array of path strings once GetDataPresent has confirmed the
        // format.
        var paths = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        _vm.AddInputs(paths);
    }

    /// <summary>Renders the field's page and locates its rectangle over the image.</summary>
    private async Task RenderPreviewAsync(FieldViewModel? field, DocumentViewModel? doc)
    {
        // Each call takes a new number, so any older render that finishes later is thrown away.
        int request = ++_previewRequest;
        ProvenanceRect.Visibility = Visibility.Collapsed;

        if (field is null || doc is null) { PreviewStatus.Text = Strings.Preview_SelectField; return; }
        if (field.Provenance is not { } prov)
        {
            PreviewImage.Source = null;
            PreviewStatus.Text = string.Format(Strings.Preview_NoLocation, field.Name);
            return;
        }

        PreviewStatus.Text = string.Format(Strings.Preview_Rendering, prov.Page);
        try
        {
            // Rasterising runs on the thread pool; the code after the await goes back to the UI
            // thread.
            var (bitmap, rect) = await Task.Run(() => RenderPage(doc.SourcePath, prov));
            if (request != _previewRequest) return;  // a newer selection has superseded this one

            PreviewImage.Source = bitmap;
            OverlayCanvas.Width = bitmap.PixelWidth;
            OverlayCanvas.Height = bitmap.PixelHeight;
            Canvas.SetLeft(ProvenanceRect, rect.X);
            Canvas.SetTop(ProvenanceRect, rect.Y);
            ProvenanceRect.Width = rect.Width;
            ProvenanceRect.Height = rect.Height;
            // The stroke grows with the bitmap so it stays visible after the Viewbox shrinks it; a
            // 1200-pixel page gives 4.
            ProvenanceRect.StrokeThickness = Math.Max(2, bitmap.PixelWidth / 300.0);
            ProvenanceRect.Visibility = Visibility.Visible;
            PreviewStatus.Text = string.Format(Strings.Preview_Located, field.Name, prov.Page, doc.SourceFile);
        }
        catch (Exception ex)
        {
            // An error from an outdated request is dropped, so it cannot overwrite the status of a
            // newer selection.
            if (request != _previewRequest) return;
            PreviewImage.Source = null;
            PreviewStatus.Text = string.Format(Strings.Preview_RenderFailed, prov.Page, ex.Message);
        }
    }

    /// <summary>Rasterises one page and maps its provenance rectangle into image pixels.</summary>
    private static (BitmapSource Bitmap, Rect Rect) RenderPage(string pdfPath, Provenance prov)
    {
        // A page number missing from the render output ends in an exception, which the caller
        // shows as a failed render.
        var page = PageRasterizer.Render(pdfPath).FirstOrDefault(r => r.PageNumber == prov.Page)
            ?? throw new InvalidOperationException($"page {prov.Page} not found in {Path.GetFileName(pdfPath)}");

        // Raster scale: 2.8 image pixels per PDF point.
        return (ToBitmap(page), ProvenanceOverlay.MapToImage(prov, page.Height, PageRasterizer.Scale));
    }

    private static BitmapSource ToBitmap(RasterPage page)
    {
        int w = page.Width, h = page.Height;
        // Three bytes per pixel and no row padding, so the stride is w*3.
        byte[] bgr = new byte[w * h * 3];
        // Each channel is clamped to 0 to 255 before the narrowing cast, so values out of range
        // saturate instead of wrapping.
        for (int i = 0; i < bgr.Length; i++) bgr[i] = (byte)Math.Clamp((int)page.Rgb[i], 0, 255);
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Rgb24, null, bgr, w * 3);
        // Frozen so the bitmap made on the worker thread can be used on the UI thread.
        bmp.Freeze();
        return bmp;
    }
}
