/*
 * Allows only one running instance: at startup it creates a named system mutex and exits the
 * process when another instance already holds that name.
 */
using System.Windows;
using System.Threading;

namespace ScreenLock
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
         /// <summary>
         /// Held in a field so the owned mutex stays referenced while the app runs.
         /// </summary>
         private Mutex mMutex;
         public App()
         {
             this.Startup += new StartupEventHandler(AppStartup);

         }
         void AppStartup(object sender, StartupEventArgs e)
         {
             //确定当前进程没有启动
             bool bRet;
             mMutex = new Mutex(true, "ElectronicNeedleTherapySystem", out bRet);
             //重复打开，关闭当前强实例
             if (bRet == false)
             {
                 System.Environment.Exit(0);
             }
         }
    }
}
