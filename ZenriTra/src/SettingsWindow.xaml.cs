using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using ZenriTra.Shell.Licensing;
using ZenriTra.Shell.ViewModels;
using Microsoft.Win32;
using Windows.Services.Store;
using WinRT.Interop;
using MessageBox = System.Windows.MessageBox;

namespace ZenriTra.Shell;

/// <summary>Modal settings dialog.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        FlowDirection = UiLanguage.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        DataContext = vm;
        // The view model calls back into this window for dialogs; null means the user cancelled
        // the folder picker.
        vm.PickExportFolder = () =>
        {
            var dialog = new OpenFolderDialog { Title = Strings.Dialog_ChooseDefaultExportFolder };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        };
        // Only OK counts as consent; closing the box reads as Cancel.
        vm.Confirm = question =>
            MessageBox.Show(question, "ZenriTra", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        (DataContext as SettingsViewModel)?.Save();
        Close();
    }

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        var vm = (SettingsViewModel)DataContext;
        var dialog = new AboutWindow(new AboutViewModel(vm.Gate, vm.Current, null, null, AboutWindow.LatestLink, AboutWindow.StoreName)) { Owner = this };
        dialog.ShowDialog();
    }
}

/// <summary>The Microsoft Store licence, and the Store's own rating box.</summary>
internal static class StoreLicence
{
    /// <summary>Keeps the context alive for the process and listens for offline licence changes.</summary>
    private static StoreContext _context;

    /// <summary>Only a build signed by the Store can have a Store licence. Anything else runs
    /// unchanged: a failed licence check must never lock someone out of their own data.</summary>
    internal static void Attach(System.Windows.Window owner, TrialLicenseGate gate)
    {
        // A value here means the answer is known without the Store, from the environment variable
        // or from how the build is installed, and the Store is never contacted.
        var step = LicencePolicy.BeforeAsking(
            Environment.GetEnvironmentVariable("ZENRITRA_LICENSE"), IsPackaged(), IsStoreSigned());
        if (step.HasValue)
        {
            var (isTrial, source) = step.Value;
            gate.Set(isTrial);
            Log(source, isTrial);
            return;
        }

        try
        {
            var context = StoreContext.GetDefault();
            // A desktop app has no CoreWindow, so the context must be tied to a window handle
            // before it can show Store UI; EnsureHandle creates the handle even if the owner is
            // not shown yet.
            InitializeWithWindow.Initialize(context, new WindowInteropHelper(owner).EnsureHandle());
            // Registered before the first read so a licence change that lands while that read is
            // pending still reaches the gate; each event starts a fresh read whose task is not
            // awaited.
            context.OfflineLicensesChanged += (_, _) => ReadInto(context, gate);
            // Kept only after the event is wired, so RequestRating never sees a context that is
            // not set up.
            _context = context;
            // The first read is unavoidable: only here can we learn the trial state.
            ReadInto(context, gate);
        }
        catch (Exception ex)
        {
            // No Store service, or a Store-signed build meeting a Store too old to know
            // the API. Showing too little costs less than showing too much.
            gate.Set(false);
            Log(LicencePolicy.Source.Failed, isTrial: false, ex.Message);
        }
    }

    /// <summary>
    /// Never throws: every failure ends in gate.Set(false), so an event handler that drops the task
    /// loses nothing.
    /// </summary>
    private static async Task ReadInto(StoreContext context, TrialLicenseGate gate)
    {
        try
        {
            var license = await context.GetAppLicenseAsync();
            // Both flags go to the policy, so an inactive licence and a trial are judged there
            // rather than here.
            var isTrial = LicencePolicy.FromStore(license.IsActive, license.IsTrial);
            gate.Set(isTrial);
            Log(LicencePolicy.Source.Store, isTrial, $"active={license.IsActive} trial={license.IsTrial}");
        }
        catch (Exception ex)
        {
            gate.Set(false);
            Log(LicencePolicy.Source.Failed, isTrial: false, ex.Message);
        }
    }

    /// <summary>Asks the Store to show its own rating and review box, if a Store context is attached.</summary>
    internal static void RequestRating()
    {
        var context = _context;
        if (context is null)
        {
            return;
        }
        // Fire and forget: PromptAsync swallows every failure, so the dropped task cannot surface
        // an exception.
        _ = PromptAsync(context);
    }

    /// <summary>Asks the Store to show its own rating and review box.</summary>
    internal static async Task PromptAsync(StoreContext context)
    {
        try
        {
            // The result is the Store's own business: it decides silently whether to
            // ask, and how often. Nothing is remembered here and nothing is reported.
            _ = await context.RequestRateAndReviewAppAsync();
        }
        catch (Exception)
        {
            // A prompt that cannot show must cost as little as a failed licence check: nothing.
        }
    }

    internal static bool IsStoreInstall() => IsPackaged() && IsStoreSigned();

    /// <remarks>False for a loose exe, which has no package identity at all and is
    /// exactly a source or portable run, where this must do nothing.</remarks>
    private static bool IsPackaged()
    {
        try
        {
            return Windows.ApplicationModel.Package.Current is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <remarks>Only a package signed by the Store gets its licence from the Store;
    /// a build signed with another key wants the fallback.</remarks>
    private static bool IsStoreSigned()
    {
        try
        {
            return Windows.ApplicationModel.Package.Current.SignatureKind == Windows.ApplicationModel.PackageSignatureKind.Store;
        }
        catch
        {
            return false;
        }
    }

    private static void Log(LicencePolicy.Source source, bool isTrial, string detail = "")
    {
    }
}
