/*
 * Starts the WinForms client, logs any unhandled exception, runs the main form until it closes,
 * then frees the channel slot.
 */
namespace QuaviTra
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Must come before any form exists; it makes UI-thread exceptions go to the
            // ThreadException handler instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Logger.Error("界面线程异常: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Logger.Error("未处理异常: " + e.ExceptionObject);
            Logger.Info("==== 客户端启动 ==== v" + AppConfig.ClientVersion + " BaseDir=" + AppContext.BaseDirectory);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the main form closes.
            Application.Run(new MainForm());
            ChannelSlot.Release();          // 退出客户端 → 立刻释放单通道占用
            Logger.Info("主窗口已关闭，客户端退出");
        }
    }
}
