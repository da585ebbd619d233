/*
 * Runs the certificate issuance sequence once the page has loaded. It asks the certificate
 * authority for the request's certificate type to choose between an eToken and the Windows store,
 * builds the subject and an RSA key, and generates a PKCS#10 request. It sends that request with
 * the endpoint, request number and PIN from the static MyPayload, which OnNavigatedTo fills from
 * the navigation parameter. It then imports the signed certificate into the chosen destination.
 * Success and failure both end in a dialog whose closing navigates to CrearCertificadoPage.
 */
namespace InstaladorWindows.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.UI.Text;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Input;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Navigation;
    using Windows.Storage;
    using InstaladorCertificados.CA;
    using InstaladorCertificados.Properties;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography;

    /// <summary>
    /// Página que muestra el proceso de creación e instalación del certificado.
    /// </summary>
    public sealed partial class CreandoCertificadoPage : Page
    {
        /// <summary>
        /// Set by ObtieneDestino. At the import step it decides whether the signed certificate goes
        /// to AutoridadCertificadora.ImportCertificate together with the generated key, or to
        /// Etoken.ImportCertificate without it.
        /// </summary>
        internal DestinoCertificado destino;

        /// <summary>
        /// Gets the payload passed to this page when was navigated
        /// </summary>
        public static Payload MyPayload { get; set; }

        public CreandoCertificadoPage()
        {
            this.InitializeComponent();
            // The work starts on Loaded rather than in the constructor because every dialog the
            // sequence shows needs this.Content.XamlRoot.
            this.Loaded += this.OnPageLoaded;
        }

        /// <summary>
        /// Invoked when navigated to.
        /// </summary>
        /// <param name="e"> Event data for the navigation.</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // A parameter that is not a Payload leaves MyPayload unchanged. Because the property
            // is static, it keeps the value from an earlier navigation, or stays null.
            if (e.Parameter is Payload)
            {
                MyPayload = e.Parameter as Payload;
            }

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// This async void handler cannot be awaited, so the catch below turns any failing step
        /// into an error dialog. Each step writes its label and a tab, and "OK\n" is appended only
        /// when the next step starts. A failure therefore leaves the failing step's label without
        /// OK.
        /// </summary>
        private async void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Steps.Text = Resources.obtieneDestino + "\t";
                await Task.Delay(300);
                this.destino = await this.ObtieneDestino();
                this.Steps.Text += "OK\n" + Resources.step1 + "\t";
                await Task.Delay(300);
                X500DistinguishedName subject = ObtieneNombreCertificado();
                this.Steps.Text += "OK\n" + Resources.step2 + "\t\t\t";
                await Task.Delay(300);
                using RSACryptoServiceProvider rsaCertificado = Crypto.GetCryptoServiceProvider(this.destino);
                this.Steps.Text += "OK\n" + Resources.step3 + "\t";
                await Task.Delay(300);
                byte[] request = Crypto.GeneratePkcs10(subject, rsaCertificado);
                this.Steps.Text += "OK\n" + Resources.step4 + "\t";
                await Task.Delay(300);
                // The same endpoint, request number and PIN were already used to query the
                // certificate type in ObtieneDestino.
                byte[] certificadoFirmado = AutoridadCertificadora.SendRequest(MyPayload.Endpoint, MyPayload.NumSolicitud, MyPayload.Pin, request);
                this.Steps.Text += "OK\n" + Resources.step5 + "\t";
                await Task.Delay(300);
                if (this.destino == DestinoCertificado.Windows)
                {
                    AutoridadCertificadora.ImportCertificate(certificadoFirmado, rsaCertificado);
                }
                else
                {
                    Etoken.ImportCertificate(certificadoFirmado);
                }

                ContentDialog successDialog = new ContentDialog()
                {
                    Title = "Éxito!",
                    Content = "Certificado instalado exitosamente!",
                    CloseButtonText = "Salir",
                };
                // The handler is attached before ShowAsync, so closing the dialog in any way
                // returns to CrearCertificadoPage.
                successDialog.Closed += this.NavigateOnClosed;
                successDialog.XamlRoot = this.Content.XamlRoot;
                await successDialog.ShowAsync();
            }
            catch (Exception exception)
            {
                // Only the exception message reaches the user. The stack trace is written to the
                // console.
                Console.Write(exception.StackTrace);
                ContentDialog errorDialog = new ContentDialog()
                {
                    Title = "Error!",
                    Content = exception.Message,
                    CloseButtonText = "Salir",
                };
                errorDialog.Closed += this.NavigateOnClosed;
                errorDialog.XamlRoot = this.Content.XamlRoot;
                await errorDialog.ShowAsync();
            }
        }

        /// <summary>
        /// For the Completo and Simple types the user chooses the destination, and any other type
        /// forces the token. Whenever the token is chosen, the eToken Base Cryptographic Provider
        /// key must exist under LocalMachine. If it is missing, an AutoridadCertificadoraException
        /// with mensajeEtokenNoInstalado is thrown, and OnPageLoaded shows it as an error.
        /// </summary>
        private async Task<DestinoCertificado> ObtieneDestino()
        {
            DestinoCertificado destinoSeleccionado;
            try
            {
                TipoCertificado tipoCertificado = AutoridadCertificadora.GetTipoCertificado(MyPayload.Endpoint, MyPayload.NumSolicitud, MyPayload.Pin);
                if (tipoCertificado == TipoCertificado.Completo || tipoCertificado == TipoCertificado.Simple)
                {
                    var dialog = new ContentDialog()
                    {
                        Title = "Destino del certificado?",
                        Content = "Por favor seleccione el lugar de almacenamiento del certificado.",
                        PrimaryButtonText = "E-Token",
                        SecondaryButtonText = "Almacén de Windows",
                    };
                    dialog.XamlRoot = this.Content.XamlRoot;
                    // Only the Primary button selects the E-Token. The Secondary button, or any
                    // other way of closing the dialog, selects the Windows store.
                    if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    {
                        using var proveedor = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\eToken Base Cryptographic Provider");
                        if (proveedor == null)
                        {
                            throw new AutoridadCertificadoraException(Resources.mensajeEtokenNoInstalado);
                        }

                        destinoSeleccionado = DestinoCertificado.Token;
                    }
                    else
                    {
                        destinoSeleccionado = DestinoCertificado.Windows;
                    }
                }
                else
                {
                    using var proveedor = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Defaults\Provider\eToken Base Cryptographic Provider");
                    if (proveedor == null)
                    {
                        throw new AutoridadCertificadoraException(Resources.mensajeEtokenNoInstalado);
                    }

                    destinoSeleccionado = DestinoCertificado.Token;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return destinoSeleccionado;
        }

        private void NavigateOnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            this.Frame.Navigate(typeof(CrearCertificadoPage));
        }

        /// <summary>
        /// Obtiene el nombre del certificado.
        /// </summary>
        /// <returns> Retorna un objeto de tipo X500DistinguishedName.</returns>
        private static X500DistinguishedName ObtieneNombreCertificado()
        {
            // The list stays empty, so the subject is whatever Crypto.CreateDistinguishedName
            // builds from no fields.
            var field = new List<KeyValuePair<string, string>>();
            return Crypto.CreateDistinguishedName(field);
        }

        /// <summary>
        /// Clase que almacena la Url del endpoint y el código de solicitud a enviar a la AC para que nos entregue el certificado firmado.
        /// </summary>
        public class Payload
        {
            /// <summary>
            /// Gets or sets the url del servicio de la autoridad certificadora.
            /// </summary>
            public Uri Endpoint { get; set; }

            /// <summary>
            /// Gets or sets the código de solicitud del certificado.
            /// </summary>
            public string NumSolicitud { get; set; }

            /// <summary>
            /// Gets or sets the Pin de la solicitud.
            /// </summary>
            public string Pin { get; set; }
        }
    }
}
