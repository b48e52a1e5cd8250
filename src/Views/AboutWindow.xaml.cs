/*
 * Shows an about dialog whose bindings come from a view model built once from a license record, a
 * machine id and an activation callback. The view model computes every display string in its
 * constructor, putting "-" in place of missing license fields. The copy command joins those
 * strings into clipboard text, and the activate command hands control back to the caller through
 * the callback.
 */
using System;
using System.Reflection;
using System.Text;
using System.Windows;
using TelneVan.Controls;
using TelneVan.Licensing;

#nullable disable

namespace TelneVan.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow(AboutViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    public class AboutViewModel
    {
        private readonly System.Action _openActivation;

        public string AppTitle { get; }
        public string VersionText { get; }
        public string CopyrightText { get; }

        public string LicenseStatus { get; }
        public string RegisteredTo { get; }
        public string Company { get; }
        public string ExpiryText { get; }

        public string MachineId { get; }

        public RelayCommand CopyInfoCommand { get; }
        public RelayCommand ActivateCommand { get; }

        public AboutViewModel(LicenseInfo license, string machineId, System.Action openActivation)
        {
            // A null callback becomes a no-op, so ActivateCommand can always invoke it without a
            // check.
            _openActivation = openActivation ?? (() => { });

            var asm = Assembly.GetExecutingAssembly();
            AppTitle = asm.GetName().Name ?? "Laxbel Designer";

            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            VersionText = "Version " + (string.IsNullOrWhiteSpace(info) ? asm.GetName().Version?.ToString() : info);
            CopyrightText = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "© Sample Vendor";

            LicenseStatus = license.Status ?? "-";
            RegisteredTo = string.IsNullOrWhiteSpace(license.RegisteredTo) ? "-" : license.RegisteredTo!;
            Company = string.IsNullOrWhiteSpace(license.Company) ? "-" : license.Company!;
            // A known expiry date is shown as day, abbreviated month and year; with no date, a
            // status starting with "REGISTERED" in any case shows "Perpetual", and any other
            // status shows "-".
            ExpiryText = license.ExpiryDate.HasValue ? license.ExpiryDate.Value.ToString("dd-MMM-yyyy") :
                         (LicenseStatus.StartsWith("REGISTERED", StringComparison.OrdinalIgnoreCase) ? "Perpetual" : "-");

            MachineId = machineId;

            CopyInfoCommand = new RelayCommand(CopyInfo);
            ActivateCommand = new RelayCommand(() => _openActivation());
        }

        private void CopyInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine(AppTitle);
            sb.AppendLine(VersionText);
            sb.AppendLine($"License Status: {LicenseStatus}");
            sb.AppendLine($"Registered To: {RegisteredTo}");
            sb.AppendLine($"Company: {Company}");
            sb.AppendLine($"Expiry: {ExpiryText}");
            sb.AppendLine($"Machine ID: {MachineId}");

            Clipboard.SetText(sb.ToString());
            System.Windows.MessageBox.Show("Copied to clipboard.", "About",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
