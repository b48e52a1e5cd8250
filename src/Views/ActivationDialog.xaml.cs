/*
 * Collects a license code, runs activation against ApiBase, and shows the service's message either
 * way, closing with DialogResult true only on success.
 */
using System;
using System.Windows;
using TelneVan.Licensing;

namespace TelneVan.Views
{
    public partial class ActivationDialog : Window
    {
        public string ApiBase { get; set; } = "https://license.example"; // cloud default

        public ActivationDialog()
        {
            InitializeComponent();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            txtMsg.Text = "";
            // A null Text becomes empty, so the blank check below rejects it.
            var code = txtCode.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(code))
            {
                txtMsg.Text = "Please enter license code.";
                return;
            }

            var svc = new LicensingService(ApiBase);
            var (ok, msg) = await svc.ActivateAsync(code, ApiBase);

            txtMsg.Text = msg;
            if (ok)
            {
                // Setting DialogResult lets the code that called ShowDialog see that activation
                // succeeded.
                this.DialogResult = true;
                this.Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
