namespace IAPControlPanel
{
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Threading;
    using System.Windows;
    using Intel.ApplicationPairing;
    using IAPControlPanel.Models;
    using IAPControlPanel.Services;
    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field so the mutex stays referenced for the app's lifetime; a collected mutex
        /// would release the single-instance lock.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Initializes a new instance of the App class.
        /// </summary>
        public App()
        {
            // Determine if an instance of this application is already running
            bool createdNew;
            // Elevated and non-elevated runs use separate names, so an elevated copy can start
            // while the non-elevated one is still open. "Local\" limits the name to the current
            // session.
            this.mutex = new Mutex(true, ProcessHelper.IsElevated ? @"Local\IapControlPanelElevated" : @"Local\IapControlPanel", out createdNew);

            // An instance is already running so exit immediately
            if (!createdNew)
            {
                this.Shutdown();
                // Returning before the Exit handler is registered keeps App_Exit from running with
                // no model and an uninitialized SDK.
                return;
            }

            // Set before any window is created so resources and formatting use the stored culture
            // name, for example "fr-FR". A name that is not a valid culture makes CultureInfo
            // throw.
            string languageID = ReadLanguageID();
            if (!string.IsNullOrEmpty(languageID))
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(languageID);
                Thread.CurrentThread.CurrentCulture = new CultureInfo(languageID);
            }
            
            // The SDK is initialized before the model is created; App_Exit undoes these steps in
            // reverse order.
            SdkInstance.Initialize();

            this.Model = AppModelFactory.CreateModel();
            
            // Register the exit handler
            this.Exit += new ExitEventHandler(this.App_Exit);
        }

        /// <summary>
        /// Gets the model for the application
        /// </summary>
        public AppModel Model { get; private set; }

        /// <summary>
        /// Handles the Exit event of the app
        /// </summary>
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="ExitEventArgs"/> instance containing the event data.
        /// </param>
        private void App_Exit(object sender, ExitEventArgs e)
        { 
            // The model is closed before the SDK is uninitialized, the reverse of startup.
            this.Model.Close();
            SdkInstance.Uninitialize();
        }

        private string ReadLanguageID()
        {
            var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\IAP", false);
            if (key == null)
            {
                return null;
            }

            // A missing value defaults to empty and yields null; a value stored as a non-string
            // type fails this cast.
            string lcidString = (string)key.GetValue("LCID", "");
            if (string.IsNullOrEmpty(lcidString)) 
            {
                return null;
            }

            return lcidString;
        }

    }
}
