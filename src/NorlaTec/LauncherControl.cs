/*
 * A CorelDRAW add-in control whose menu commands open CDR files, save X4-compatible copies and
 * save the current document or selection in X4 format. Every command first calls
 * EnsureCanRunAsync, which fetches a fresh UpdateDecision from UpdatePolicyService and then checks
 * that a CorelDRAW application object is attached. A blocked decision is shown through
 * ShowBlocked, which can offer a download link. Files newer than the running CorelDRAW are
 * converted on a background thread before being opened. The first-load check and the trial notice
 * are tracked in static flags, so each runs at most once per process and is shared by all
 * instances.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using App.Patching;
using CyvaVio.Loader;
using Corel.Interop.VGCore;
using Resources;

using WinForms = System.Windows.Forms;

namespace NorlaTec
{
    public partial class LauncherControl
    {
        /// <summary>
        /// Null when the object given to the constructor is not a VGCore Application;
        /// EnsureCanRunAsync refuses every command in that case, so later handlers can use it
        /// without a null check.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application application;
        /// <summary>
        /// Last policy result; a forced check overwrites it, and About reuses it when it is already
        /// set.
        /// </summary>
        private UpdateDecision decision;
        private static bool trialNoticeShown;
        /// <summary>
        /// Static, so only the first instance to load in the process runs the startup policy check.
        /// </summary>
        private static bool loadedCheckDone;

        public LauncherControl(object app)
        {
            // The `as` cast yields null instead of throwing, which leaves the missing-host case to
            // EnsureCanRunAsync.
            this.application = app as Corel.Interop.VGCore.Application;
            this.InitializeComponent();
            this.Loaded += this.OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (LauncherControl.loadedCheckDone)
            {
                return;
            }
            // Set before the await, so a second Loaded event that fires while the check is still
            // running returns early instead of starting another check.
            LauncherControl.loadedCheckDone = true;
            var decision = await this.GetDecisionAsync(true);
            if (!decision.CanRun)
            {
                LauncherControl.ShowBlocked(decision);
            }
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            this.ContextMenu.PlacementTarget = this.MenuButton;
            this.ContextMenu.Placement = PlacementMode.Bottom;
            this.ContextMenu.IsOpen = true;
        }

        private async void SaveAsX4Standalone_Click(object sender, RoutedEventArgs e)
        {
            if (!await this.EnsureCanRunAsync())
            {
                return;
            }
            CurveAndSaveTool.SaveAsX4ForStandalone(this.application, true);
        }

        /// <summary>
        /// The order matters: the policy block is checked first, then the one-time trial notice,
        /// then the host check. A blocked user never sees the trial notice or the host error.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureCanRunAsync()
        {
            var decision = await this.GetDecisionAsync(true);
            if (!decision.CanRun)
            {
                LauncherControl.ShowBlocked(decision);
                return false;
            }
            // The static flag limits the trial message to once per process, even though every
            // command runs this check.
            if (decision.IsTrial && !LauncherControl.trialNoticeShown)
            {
                LauncherControl.trialNoticeShown = true;
                System.Windows.MessageBox.Show(decision.StatusText, "试用通知", MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            if (this.application == null)
            {
                LauncherControl.ShowError("当前登录器没有挂载到 CorelDRAW。请从 CorelDRAW 的 X4Addon 菜单启动登录器，再使用菜单里的 Open X4 工具。", StringTable.GetString416());
                return false;
            }
            return true;
        }

        /// <summary>
        /// With force false, the policy service is only called when nothing is cached yet. A forced
        /// call always replaces the cached decision.
        /// </summary>
        private async System.Threading.Tasks.Task<UpdateDecision> GetDecisionAsync(bool force = false)
        {
            if (this.decision == null || force)
            {
                this.decision = await UpdatePolicyService.CheckAsync();
            }
            return this.decision;
        }

        private static void ShowError(string message, string title)
        {
            System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        private static void ShowBlocked(UpdateDecision decision)
        {
            var message = decision.StatusText;
            // The Yes/No prompt is offered only when an update exists and a non-blank download URL
            // is present. Otherwise the status text is shown in a plain OK warning.
            if (decision.UpdateAvailable && !string.IsNullOrWhiteSpace(decision.DownloadUrl))
            {
                message += "\n\n是否打开更新下载页？";
                var result = System.Windows.MessageBox.Show(
                    message,
                    StringTable.GetString415(),
                    MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    UpdatePolicyService.OpenDownload(decision.DownloadUrl);
                }
                return;
            }
            System.Windows.MessageBox.Show(
                message,
                StringTable.GetString416(),
                MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        private async void About_Click(object sender, RoutedEventArgs e)
        {
            // About does not force a refresh, so it shows the cached decision when one exists.
            var decision = await this.GetDecisionAsync(false);
            var aboutWindow = new AboutWindow(decision);
            // GetWindow can return null, for example when the control is not inside a WPF Window.
            // The dialog is then shown without an owner.
            var ownerWindow = System.Windows.Window.GetWindow(this);
            if (ownerWindow != null)
            {
                aboutWindow.Owner = ownerWindow;
            }
            aboutWindow.ShowDialog();
        }

        private async void OpenCdr_Click(object sender, RoutedEventArgs e)
        {
            if (!await this.EnsureCanRunAsync())
            {
                return;
            }
            using (var openDialog = new WinForms.OpenFileDialog())
            {
                openDialog.Filter = "CorelDRAW 文件 (*.cdr)|*.cdr|所有文件 (*.*)|*.*";
                openDialog.Title = "打开 CDR";
                if (openDialog.ShowDialog() != WinForms.DialogResult.OK)
                {
                    return;
                }
                try
                {
                    var currentVersion = this.application.VersionMajor;
                    var sourceVersion = FormatResolver.ResolveId(openDialog.FileName);
                    // The file's resolved version is compared with the running CorelDRAW's major
                    // version. Files at or below it open directly; newer ones are converted first.
                    if (sourceVersion <= currentVersion)
                    {
                        this.application.OpenDocument(openDialog.FileName, 0);
                        return;
                    }

                    var targetProfile = FormatCatalog.Find(currentVersion);
                    // For example, source D:\a\logo.cdr with a profile named X gives
                    // D:\a\logo_converted_X.cdr, or a numbered variant from GetUniquePath if that
                    // file already exists.
                    var convertedFile = LauncherControl.GetUniquePath(Path.Combine(Path.GetDirectoryName(openDialog.FileName), Path.GetFileNameWithoutExtension(openDialog.FileName) + "_converted_" + targetProfile.Name + ".cdr"));
                    // Conversion runs off the UI thread; OpenDocument runs after the await, back
                    // on the calling context.
                    await System.Threading.Tasks.Task.Run(() => FormatResolver.CreateInfo(openDialog.FileName, convertedFile, targetProfile));
                    this.application.OpenDocument(convertedFile, 0);
                }
                catch (Exception ex)
                {
                    LauncherControl.ShowError(ex.Message, "打开 CDR 失败");
                }
            }
        }

        private async void SaveSelection_Click(object sender, RoutedEventArgs e)
        {
            if (!await this.EnsureCanRunAsync())
            {
                return;
            }
            CurveAndSaveTool.SaveSelectionAsX4ForStandalone(this.application);
        }

        private async void SaveAsX4_Click(object sender, RoutedEventArgs e)
        {
            if (!await this.EnsureCanRunAsync())
            {
                return;
            }
            CurveAndSaveTool.SaveAsX4ForStandalone(this.application, false);
        }

        private async void SaveCopy_Click(object sender, RoutedEventArgs e)
        {
            if (!await this.EnsureCanRunAsync())
            {
                return;
            }
            using (var openDialog = new WinForms.OpenFileDialog())
            using (var convertDialog = new WinForms.SaveFileDialog())
            {
                openDialog.Filter = "CorelDRAW 文件 (*.cdr)|*.cdr|所有文件 (*.*)|*.*";
                openDialog.Title = "选择要转换的 CDR";
                if (openDialog.ShowDialog() != WinForms.DialogResult.OK)
                {
                    return;
                }
                convertDialog.Filter = "CorelDRAW 文件 (*.cdr)|*.cdr";
                convertDialog.Title = "保存 X4 兼容副本";
                // The save dialog starts in the source folder and defaults to the source name plus
                // "_X4_compatible.cdr".
                convertDialog.FileName = Path.GetFileNameWithoutExtension(openDialog.FileName) + "_X4_compatible.cdr";
                convertDialog.InitialDirectory = Path.GetDirectoryName(openDialog.FileName);
                if (convertDialog.ShowDialog() != WinForms.DialogResult.OK)
                {
                    return;
                }
                try
                {
                    string validationError = null;
                    string statusMessage = null;
                    // Both out values are written by the background call into captured locals and
                    // are read only after the await completes.
                    var ok = await System.Threading.Tasks.Task.Run(() => FormatResolver.TryResolve(openDialog.FileName, convertDialog.FileName, 14, out statusMessage, out validationError));
                    if (!ok)
                    {
                        // A failed conversion is turned into an exception, so it reaches the same
                        // catch and error box as any thrown error. The validation message is used
                        // when one is returned, and a fixed message otherwise.
                        throw new InvalidDataException(validationError ?? "转换后的 CDR 没有通过 CorelDRAW 读取验证。");
                    }
                    System.Windows.MessageBox.Show("X4 兼容副本已生成：\n" + convertDialog.FileName, StringTable.GetString520(), MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    LauncherControl.ShowError(ex.Message, StringTable.GetString520());
                }
            }
        }

        /// <summary>
        /// Returns the path unchanged when it is free. Otherwise it tries name_2, name_3 and so on,
        /// each with a string-table suffix and the original extension, and returns the first
        /// candidate that does not exist.
        /// </summary>
        private static string GetUniquePath(string outputPath)
        {
            if (!File.Exists(outputPath))
            {
                return outputPath;
            }
            var directory = Path.GetDirectoryName(outputPath);
            var nameWithoutExtension = Path.GetFileNameWithoutExtension(outputPath);
            var extension = Path.GetExtension(outputPath);
            // Tries i = 2 through 9999, that is 9998 candidates, and throws IOException if every
            // one of them is taken.
            for (var i = 2; i < 10000; i++)
            {
                var candidate = Path.Combine(directory, nameWithoutExtension + "_" + i + StringTable.GetString418() + extension);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
            throw new IOException("无法创建可用的转换输出文件名。");
        }
    }
}
