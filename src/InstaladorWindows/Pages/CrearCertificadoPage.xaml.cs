/*
 * Collects a country choice, a request number and a PIN, validates them, and navigates to the
 * certificate creation page with a payload carrying the chosen endpoint and the entered values.
 * Each validator writes its own message to the error bar and opens it on failure. Because the
 * checks are joined with &&, only the first failing check reports. The button handler first closes
 * any open error bar so that a stale message does not linger after a retry.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace InstaladorWindows.Pages
{


    public sealed partial class CrearCertificadoPage : Page
    {
        /// <summary>
        /// Accepts three groups of four digits, each followed by a hyphen and one digit or K, e.g.
        /// 1234-K-5678-9-0000-1, which is 20 characters long.
        /// </summary>
        internal Regex numSolicitudRegex = new Regex("^[0-9]{4}[-]{1}[0-9K]{1}[-]{1}[0-9]{4}[-]{1}[0-9K]{1}[-]{1}[0-9]{4}[-]{1}[0-9K]{1}$");
        internal Uri chileUri = new Uri("https://cl.certificados.example/servlet/instalacioncertificado");
        internal Uri peruUri = new Uri("https://pe.certificados.example/servlet/instalacioncertificado");
        internal List<PaisOptionDataModel> paisOptionItems;

        public CrearCertificadoPage()
        {
            this.InitializeComponent();
            this.paisOptionItems = new List<PaisOptionDataModel>()
            {
                new PaisOptionDataModel(){
                    Label = "Chile"
                },
                new PaisOptionDataModel(){
                    Label = "Perú"
                }
            };
        }

        public class PaisOptionDataModel
        {
            public string Label { get; set; }
            public override string ToString()
            {
                return this.Label;
            }
        }

        public void CrearButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.ErrorBar.IsOpen)
            {
                this.ErrorBar.IsOpen = false;
            }
            if (this.PaisIsValid() && this.NumSolicitudIsValid() && this.PinIsValid())
            {
                CreandoCertificadoPage.Payload processPayload = new CreandoCertificadoPage.Payload();
                // Index 0 selects the first endpoint, and any other index that PaisIsValid
                // accepted selects the second.
                processPayload.Endpoint = this.PaisRadioButtons.SelectedIndex == 0 ? this.chileUri : this.peruUri;
                processPayload.NumSolicitud = this.NumSolicitudTextBox.Text;
                processPayload.Pin = this.PinPasswordBox.Password;
                this.Frame.Navigate(typeof(CreandoCertificadoPage), processPayload);
            }
        }

        public void SalirClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Exit();
        }

        private bool PaisIsValid()
        {
            // SelectedIndex is -1 when no option is chosen.
            if (this.PaisRadioButtons.SelectedIndex < 0)
            {
                this.ErrorBar.Message = "Por favor seleccione un País";
                this.ErrorBar.IsOpen = true;
                return false;
            }
            return true;
        }

        private bool NumSolicitudIsValid()
        {
            // The regex already fixes the length at 20, so the Length test only rejects wrong
            // lengths before the regex runs.
            if (this.NumSolicitudTextBox.Text.Length == 20 && this.numSolicitudRegex.IsMatch(this.NumSolicitudTextBox.Text))
            {
                return true;
            }
            this.ErrorBar.Message = "Por favor ingrese un número de solicitud válido (formato: XXXX-X-XXXX-X-XXXX-X)";
            this.ErrorBar.IsOpen = true;
            return false;
        }

        private bool PinIsValid()
        {
            // Five characters fail and six pass, with no upper bound or character rule applied.
            if (this.PinPasswordBox.Password.Length < 6)
            {
                this.ErrorBar.Message = "El PIN (o password) debe ser mayor o igual a 6 caracteres.";
                this.ErrorBar.IsOpen = true;
                return false;
            }
            return true;
        }
    }
}
