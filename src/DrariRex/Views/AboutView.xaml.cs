/*
 * Shows the version and update status, a license-agreement checkbox tied to saved settings, and
 * links that open web addresses or local files. The constructor fills the checkbox from settings
 * and starts an update check without awaiting it. That check sets the status text and colour, then
 * downloads and verifies updates, waits five seconds and calls NotifyAndLaunchUpdate, and any
 * exception in that chain ends it silently. Each checkbox toggle is written to settings and saved
 * at once, and closing logs the stored agreement value.
 */
using DrariRex.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;

namespace DrariRex.Views
{
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
            CheckBox_UserAgreesLicense.IsChecked = RALVORIA_SettingsManager.Current.UserAgreesLicense;
            // CheckUpdateStatus is async void, so the constructor returns immediately and the
            // window shows while the check runs.
            CheckUpdateStatus(); // Wywołanie metody sprawdzającej status aktualizacji
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Logs the stored setting rather than the checkbox; because every toggle is saved
            // immediately, both hold the same value.
            if (RALVORIA_SettingsManager.Current.UserAgreesLicense)
            {
                RALVORIA_GlobalLogger.Logger.Information("UserAgreesLicense - agree!");
            }
            else
            {
                RALVORIA_GlobalLogger.Logger.Information("UserAgreesLicense - NOT AGREE!");
            }
        }
        private async void CheckUpdateStatus()
        {
            try
            {
                // The version text is set before any await, so it appears even if the update check
                // fails.
                CurrentVersionText.Text = $"v{RALVORIA_Update_Service.GetCurrentVersion()} / 2025";
                await RALVORIA_Update_Service.CheckUpdate(); // Sprawdzenie aktualizacji
                                                        // Aktualizowanie UpdateStatusText w zależności od wyniku
                switch (RALVORIA_Update_Service.Status)
                {
                    case RALVORIA_Update_Service.EUpdate_Status.IsUpdate:
                        // Example: if the loaded language is "pl" and Description_Lang has a
                        // non-empty "pl" entry, that text is used; otherwise Description is used,
                        // and if both are empty only the header line is shown.
                        string updateText = RALVORIA_LocalizationManager.GetFormattedString("EUpdate_Status_IsUpdate", RALVORIA_Update_Service.LatestVersionInfo.VersionStr);
                        string description = string.Empty;
                        if (RALVORIA_Update_Service.LatestVersionInfo.Description_Lang != null &&
                            !string.IsNullOrEmpty(RALVORIA_LocalizationManager.LoadedLanguage) &&
                            RALVORIA_Update_Service.LatestVersionInfo.Description_Lang.ContainsKey(RALVORIA_LocalizationManager.LoadedLanguage))
                        {
                            description = RALVORIA_Update_Service.LatestVersionInfo.Description_Lang[RALVORIA_LocalizationManager.LoadedLanguage];
                        }
                        // Jeśli nie znaleziono tłumaczenia, użyj domyślnego opisu
                        if (string.IsNullOrEmpty(description))
                        {
                            description = RALVORIA_Update_Service.LatestVersionInfo.Description;
                        }
                        // Dodaj opis, jeśli jest dostępny
                        if (!string.IsNullOrEmpty(description))
                        {
                            // The description goes on its own line below the version header.
                            updateText += $" {Environment.NewLine}{description}";
                        }

                        UpdateStatusText.Text = updateText;
                        UpdateStatusText.Foreground = System.Windows.Media.Brushes.Green;
                        break;
                    case RALVORIA_Update_Service.EUpdate_Status.NoUpdate:
                        UpdateStatusText.Text = RALVORIA_LocalizationManager.GetString("EUpdate_Status_NoUpdate");
                        UpdateStatusText.Foreground = System.Windows.Media.Brushes.Blue;
                        break;
                    case RALVORIA_Update_Service.EUpdate_Status.Error:
                        UpdateStatusText.Text = RALVORIA_LocalizationManager.GetString("EUpdate_Status_Error");
                        UpdateStatusText.Foreground = System.Windows.Media.Brushes.Red;
                        break;
                    default:
                        // The default case leaves the foreground colour unchanged.
                        UpdateStatusText.Text = RALVORIA_LocalizationManager.GetString("EUpdate_Status_NotChecked");
                        break;
                }

                //Pobieranie i weryfikacja aktualizacji
                await RALVORIA_Update_Service.DownloadAndVerifyUpdates(null);
                // Cancelling the service token throws TaskCanceledException here, which the catch
                // below absorbs, so NotifyAndLaunchUpdate is then not called.
                await Task.Delay(TimeSpan.FromSeconds(5), RALVORIA_Update_Service.GetCancellationToken);
                // Wywołanie NotifyAndLaunchUpdate
                await RALVORIA_Update_Service.NotifyAndLaunchUpdate();

            }
            catch (Exception)
            {
            }

        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser; without it
            // the address is treated as an executable path.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void Hyperlink_RequestNavigate_local(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // The link's original string is treated as a path relative to the application's
                // base directory.
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, e.Uri.OriginalString);

                if (File.Exists(filePath))
                {
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show("Plik nie istnieje: " + filePath, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Wystąpił błąd: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Handled is set on every path so the Hyperlink does not attempt its own navigation
            // afterwards.
            e.Handled = true;
        }

        private void CheckBox_UserAgreesLicense_Checked(object sender, RoutedEventArgs e)
        {
            // Checked and Unchecked both copy the current box state and save, so every toggle is
            // persisted immediately.
            RALVORIA_SettingsManager.Current.UserAgreesLicense = CheckBox_UserAgreesLicense.IsChecked.Value;
            RALVORIA_SettingsManager.SaveSettings();
        }

        private void CheckBox_UserAgreesLicense_Unchecked(object sender, RoutedEventArgs e)
        {
            RALVORIA_SettingsManager.Current.UserAgreesLicense = CheckBox_UserAgreesLicense.IsChecked.Value;
            RALVORIA_SettingsManager.SaveSettings();
        }
    }
}
