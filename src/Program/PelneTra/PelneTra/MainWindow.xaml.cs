/*
 * Main window that hosts the WCF service. Construction logs around InitializeComponent and hooks
 * Loaded and Unloaded; Loaded creates and opens a ServiceHost for ObvezoReptServBL, and Unloaded
 * closes it. Errors in construction or hosting are logged with log4net, not rethrown, so the
 * window still shows if the service fails to open.
 */
using System;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using log4net;
using System.Windows.Resources;




namespace PelneTra
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {

        public static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);        

        public MainWindow()
        {

            try
            {
                
                log.Info("Start  InitializeComponent");
                InitializeComponent();
                log.Info("End InitializeComponent");
                this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
                this.Unloaded += new RoutedEventHandler(MainWindow_Unloaded);   
            }
            catch (Exception exp)
            {
                log.Error(exp.Message, exp);
            }
        }

        void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            if (host != null) host.Close();
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                host = new ServiceHost(typeof(ObvezoReptServBL));
                log.Info("Host is New");
                host.Open();
                log.Info(host.ToString());
            }
            catch (Exception exp)
            {
                log.Error(exp.Message, exp);
            }
        }

        /// <summary>
        /// Null until Loaded creates it; it stays null if the ServiceHost constructor throws, which
        /// is why Unloaded checks it.
        /// </summary>
        ServiceHost host = null;
    }
}
