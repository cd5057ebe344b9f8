/*
 * Installs an application into a folder the user picks, driven by a WPF setup page. The EULA and
 * privacy overlays are hidden by their checkbox handlers, and cancel exits the program. Launching
 * runs one sequence. It authenticates to Google Cloud Storage with the embedded service-account
 * JSON and streams a zip build into an archive inside the chosen folder. It extracts the archive
 * with the bar moving from 0 to 100, then deletes it and downloads a separate launcher executable.
 * It then creates whichever shortcuts are checked, writes the main window's company ID into a
 * config file, starts the launcher and shuts the installer down.
 */
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media.Effects;
using MessageBox = System.Windows.MessageBox;

namespace SelveVex
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Page
    {
        /// <summary>
        /// Owner window; only its companyID is read from it, when the config file is written near
        /// the end of a successful install.
        /// </summary>
        private MainWindow mainWindow;

        public Settings(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// Only hides the overlay; nothing in this class makes it visible again, so unchecking the
        /// box afterwards leaves it hidden.
        /// </summary>
        private void OnCheck(object sender, RoutedEventArgs e)
        {
            EulaWall.Visibility = Visibility.Hidden;
        }

        private void OnPPCheck(object sender, RoutedEventArgs e)
        {
            PPWall.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Cancelling ends the whole application, not just this page.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// The path is read from the text box before the first await, so later edits don't change a
        /// running install. Failures inside the main try of LaunchMainAppAsync are reported there
        /// rather than thrown, so the panel collapse below still runs after them.
        /// </summary>
        public async void LaunchMainApp(object sender, RoutedEventArgs e)
        {
            var pathValue = PathText.Text;
            ProgressPanel.Visibility = Visibility.Visible;
            await LaunchMainAppAsync(pathValue);
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                ProgressPanel.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// The archive file sits directly in the chosen folder, because
        /// GetDirectoryName(archivePath) returns the chosen folder itself. The launcher goes into a
        /// subfolder of it, and the build is extracted into a nested subfolder of that one.
        /// </summary>
        private async Task LaunchMainAppAsync(string pathValue)
        {
            var archivePath = pathValue + "/ObmelorCompressed";
            var installPath = System.IO.Path.Combine(Path.GetDirectoryName(archivePath), "Obmelor");
            var targetPath = System.IO.Path.Combine(Path.GetDirectoryName(archivePath), "Obmelor/Obmelor");
            try
            {
                // Any exception from parsing the credential or creating the client is caught below
                // and shown as a setup failure.
                var credential = GoogleCredential.FromJson(FirebaseKeyJson)
                    .CreateScoped("https://www.googleapis.com/auth/devstorage.read_only");
                var storage = await StorageClient.CreateAsync(credential);
                var bucketName = "installer-storage.example";
                var objectPath = "Builds/Obmelor.zip";
                var bootstrapperObjectPath = "Installer/Obmelor.exe";
                // Both downloads use the Firebase Storage REST URL with alt=media so the object
                // bytes are returned. EscapeDataString turns the slash in the object path into
                // %2F, keeping the object name a single path segment.
                var bootstrapperUrl = $"https://firebasestorage.googleapis.com/v0/b/{bucketName}/o/{Uri.EscapeDataString(bootstrapperObjectPath)}?alt=media";
                var buildUrl = $"https://firebasestorage.googleapis.com/v0/b/{bucketName}/o/{Uri.EscapeDataString(objectPath)}?alt=media";

                // Fetching the object's metadata first makes a missing object or a rejected
                // credential fail here, before any file is created.
                await storage.GetObjectAsync(bucketName, objectPath);
                using (var client = new HttpClient())
                {
                    // Download the build with progress
                    ProgressLabel.Text = "Downloading...";
                    LoadingBar.Value = 0;

                    Stream responseStream = null;
                    FileStream fileStream = null;
                    try
                    {
                        // ResponseHeadersRead tells us to start reading as soon as the headers arrive
                        var response = await client.GetAsync(buildUrl, HttpCompletionOption.ResponseHeadersRead);
                        response.EnsureSuccessStatusCode();

                        // Content-Length can be absent or zero; in that case the bar stays at 0
                        // during the download instead of dividing by zero.
                        long? totalBytes = response.Content.Headers.ContentLength;
                        var canReportProgress = totalBytes.HasValue && totalBytes.Value > 0;

                        responseStream = await response.Content.ReadAsStreamAsync();
                        fileStream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                        var buffer = new byte[8192];
                        long totalRead = 0;
                        int read;

                        while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            totalRead += read;

                            if (canReportProgress)
                            {
                                // The download fills the first half of the bar: 3,000,000 of
                                // 6,000,000 bytes gives 3e6 / 6e6 * 50 = 25. Invoke runs the
                                // update on the UI thread, synchronously when already on it.
                                double progress = totalRead / (double)totalBytes.Value * 50;
                                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                                    LoadingBar.Value = progress;
                                    ProgressLabel.Text = $"Downloading... {progress:F0}%";
                                });
                            }
                        }

                        await fileStream.FlushAsync();
                    }
                    finally
                    {
                        // Both handles must be closed before the archive is reopened for reading.
                        // The file was opened with FileShare.None, so ZipFile.OpenRead would fail
                        // while it stayed open.
                        fileStream?.Dispose();
                        responseStream?.Dispose();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }

                    // Extract the build with progress
                    ProgressLabel.Text = "Extracting...";
                    using (var archive = ZipFile.OpenRead(archivePath))
                    {
                        var entries = archive.Entries;
                        var totalEntries = entries.Count;
                        var current = 0;

                        foreach (var entry in entries)
                        {
                            // Entry paths are joined onto the extraction target. Directory entries
                            // have an empty Name, so once their folder is created they are skipped
                            // and never advance the counter.
                            var destinationPath = Path.Combine(targetPath, entry.FullName);

                            // Handle folders inside zip
                            var directoryPath = Path.GetDirectoryName(destinationPath);
                            if (!string.IsNullOrEmpty(directoryPath)) Directory.CreateDirectory(directoryPath);

                            if (string.IsNullOrEmpty(entry.Name)) continue;

                            entry.ExtractToFile(destinationPath, true);

                            current++;
                            // Extraction fills the second half. Folders count in totalEntries but
                            // not in current, so 40 entries with 4 folders end at 50 + 36 / 40 *
                            // 50 = 95; the final block sets 100.
                            var progress = 50 + ((double)current / totalEntries * 50);

                            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                                LoadingBar.Value = progress;
                                ProgressLabel.Text = $"Extracting... {progress:F0}%";
                            });
                        }
                    }

                    // The archive is removed only after extraction finishes; if an earlier step
                    // throws, it stays in the chosen folder.
                    System.IO.File.Delete(archivePath);

                    // Download the bootstrapper
                    var bootstrapperLocalPath = Path.Combine(installPath, "Obmelor.exe");

                    Stream bsResponseStream = null;
                    FileStream bsFileStream = null;
                    try
                    {
                        var response = await client.GetAsync(bootstrapperUrl, HttpCompletionOption.ResponseHeadersRead);
                        response.EnsureSuccessStatusCode();

                        bsResponseStream = await response.Content.ReadAsStreamAsync();
                        bsFileStream = new FileStream(bootstrapperLocalPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                        var buffer = new byte[8192];
                        int read;

                        while ((read = await bsResponseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await bsFileStream.WriteAsync(buffer, 0, read);
                        }

                        await bsFileStream.FlushAsync();
                    }
                    finally
                    {
                        bsFileStream?.Dispose();
                        bsResponseStream?.Dispose();
                    }

                    // Create the requested shortcuts
                    var exePath = Path.Combine(installPath, "Obmelor.exe");

                    // IsChecked is bool?, so comparing with true treats unchecked and
                    // indeterminate alike.
                    if (DesktopCheck.IsChecked == true)
                    {
                        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        CreateShortcut("Obmelor", exePath, desktop);
                    }

                    if (StartMenuCheck.IsChecked == true)
                    {
                        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                        CreateShortcut("Obmelor", exePath, startMenu);
                    }

                    // Pinning goes through a desktop shortcut, so this option leaves one on the
                    // desktop even when that box is unchecked. With both boxes checked, the same
                    // .lnk is saved twice.
                    if (TaskbarCheck.IsChecked == true)
                    {
                        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                        var shortcutPath = Path.Combine(desktopPath, "Obmelor.lnk");

                        // Must create the actual .lnk file first
                        CreateShortcut("Obmelor", exePath, desktopPath);

                        // Run the PowerShell pin command
                        PinToTaskbar(shortcutPath);
                    }

                    // The config goes into the extracted build folder, not the install folder that
                    // holds the launcher.
                    SaveCompanyID(mainWindow.companyID, targetPath);
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        ProgressLabel.Text = "Downloading... 100%";
                        LoadingBar.Value = 100;
                        System.Windows.MessageBox.Show("Setup Complete!");
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the download, extract, shortcut and config steps end here. Only
                // ex.Message is shown, and partially written files are left in place.
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    MessageBox.Show("Setup failed:\n" + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });
                return;
            }

            // The launch is reached only when the try block completed. The installer then shuts
            // down and leaves the started process running on its own.
            if (File.Exists(installPath + "/Obmelor.exe"))
            {
                Process.Start(installPath + "/Obmelor.exe");
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    System.Windows.Application.Current.Shutdown();
                });
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    MessageBox.Show("Main application not found! Please ensure Obmelor.exe is in the same folder.");
                });
                return;
            }
        }

        /// <summary>
        /// The picker starts at C:\ProgramData. The text box changes only when the dialog returns
        /// OK, so cancelling keeps the previous path.
        /// </summary>
        private void BrowseFiles(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.SelectedPath = @"C:\ProgramData";
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    PathText.Text = fbd.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Creates the .lnk through the WScript.Shell COM object via late-bound dynamic calls, so
        /// no interop assembly is referenced. The working directory is the executable's folder, so
        /// relative paths in the launched program resolve there.
        /// </summary>
        private void CreateShortcut(string name, string exePath, string destinationFolder)
        {
            var shortcutPath = System.IO.Path.Combine(destinationFolder, name + ".lnk");
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null)
                throw new InvalidOperationException("WScript.Shell is not available.");

            dynamic shell = Activator.CreateInstance(t);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);

            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(exePath);
            shortcut.Save();
        }

        /// <summary>
        /// Single quotes in the path are doubled because it is embedded in a single-quoted
        /// PowerShell string, e.g. it's becomes it''s. The pin verb is looked up by its displayed
        /// menu text. The script runs elevated through the shell, and Process.Start returns without
        /// waiting for it to finish. Declining the elevation prompt throws Win32Exception, which
        /// the caller's catch reports as a setup failure.
        /// </summary>
        private void PinToTaskbar(string shortcutPath)
        {
            // PowerShell script to "Pin to Taskbar"
            var script = $@"
$File = '{shortcutPath.Replace("'", "''")}'
$Shell = New-Object -ComObject Shell.Application
$Folder = $Shell.Namespace((Split-Path $File))
$Item = $Folder.ParseName((Split-Path $File -Leaf))
$Item.InvokeVerb('Pin to Tas&kbar')
";

            var psPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pin.ps1");
            File.WriteAllText(psPath, script);

            var psi = new ProcessStartInfo("powershell.exe", $"-ExecutionPolicy Bypass -File \"{psPath}\"")
            {
                Verb = "runas", // Run as Administrator
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        /// <summary>
        /// Serializing an anonymous object fixes the property name, giving {"CompanyId":"..."}; a
        /// null ID is written as null. Any existing file is overwritten.
        /// </summary>
        private void SaveCompanyID(string companyId, string extractPath)
        {
            // Define the path in the same folder as the exe
            var filePath = System.IO.Path.Combine(extractPath, "config.json");

            // Create the object
            var settings = new { CompanyId = companyId };

            // Serialize and save
            var json = JsonConvert.SerializeObject(settings);
            File.WriteAllText(filePath, json);

            Console.WriteLine("Company ID saved successfully.");
        }

        /// <summary>
        /// Waits synchronously while the function runs on the thread pool, so its continuations
        /// don't need the caller's synchronization context. Exceptions surface wrapped in
        /// AggregateException from Wait.
        /// </summary>
        public static void RunAsync(Func<Task> function)
        {
            Task.Run(async () => await function()).Wait();
        }

        /// <summary>
        /// Service-account JSON read only by the credential step at the start of
        /// LaunchMainAppAsync.
        /// </summary>
        private static string FirebaseKeyJson = @"{
          ""type"": ""service_account"",
          ""project_id"": ""YOUR_PROJECT_ID"",
          ""private_key_id"": ""YOUR_PRIVATE_KEY_ID"",
          ""private_key"": ""YOUR_PRIVATE_KEY"",
          ""client_email"": ""YOUR_CLIENT_EMAIL"",
          ""client_id"": ""YOUR_CLIENT_ID"",
          ""auth_uri"": ""https://accounts.google.com/o/oauth2/auth"",
          ""token_uri"": ""https://oauth2.googleapis.com/token"",
          ""auth_provider_x509_cert_url"": ""https://www.googleapis.com/oauth2/v1/certs"",
          ""client_x509_cert_url"": ""YOUR_CLIENT_CERT_URL"",
          ""universe_domain"": ""googleapis.com""
        }
        ";
    }
}
