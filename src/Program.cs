using System;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace ScreenBlur
{
    internal static class Program
    {
        /// <summary>
        /// The blur regions open only with a verified registration receipt, stored or confirmed by
        /// the registration dialog; a dialog closed without one ends the program.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ScreenBlur");
            RegistrationReceiptVerifier verifier = RegistrationReceiptVerifier.CreateProduction();
            SignupStateStore store = new SignupStateStore(folder, verifier);
            SignupStateLoadResult loaded = store.Load();
            RegistrationReceipt receipt;
            try
            {
                receipt = verifier.Verify(loaded.State.RegistrationToken, null);
            }
            catch (InvalidDataException)
            {
                receipt = null;
            }
            if (receipt == null)
            {
                Uri endpoint = new Uri(ConfigurationManager.AppSettings["RegistrationEndpoint"]);
                using (SignupForm signup = new SignupForm(
                    new SignupClient(new HttpSignupTransport(endpoint)), store, loaded, verifier))
                {
                    Application.Run(signup);
                    receipt = signup.ConfirmedReceipt;
                }
                if (receipt == null) return;
            }
            using (ScreenBlurApplication application =
                new ScreenBlurApplication(new SettingsStore(folder)))
            {
                Application.Run(application);
            }
        }
    }
}
