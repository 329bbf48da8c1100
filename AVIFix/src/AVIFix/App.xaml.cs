/*
 * Hands the command-line arguments to the localizer and shuts the application down when it returns
 * true.
 */
using System.Windows;


namespace AVIFix
{

    public partial class App : Application
    {


        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (Common.Localize.Localizer.Run(e.Args))
            {
                Shutdown();
                return;
            }
        }

    }

}
