/*
 * Main window that shows the product version and opens the certificate-creation page in its frame
 * when it is built.
 */
using System.Reflection;
using InstaladorWindows.Pages;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace InstaladorWindows
{
    public sealed partial class MainWindow : Window
    {

        public MainWindow()
        {
            InitializeComponent();
            //para obter a versão do arquivo
            var versao = Assembly.GetExecutingAssembly().GetName().Version;
            ProductVersion.Text = "Versión " + string.Format("{0}.{1}.{2}", versao.Major, versao.Minor, "17");
            mainFrame.Navigate(typeof(CrearCertificadoPage));
        }
    }
}
