/*
 * Sets up process-wide error handling and channel configuration at startup, then keeps the app
 * running after UI-thread failures. OnStartup subscribes all three handlers before anything else,
 * so failures during channel initialization and afterwards reach AppLogger. UI-thread exceptions
 * are marked handled so the app continues. A shared timestamp and an open-dialog flag limit the
 * user-facing warning to one dialog at a time, and to at most one per 60 seconds. Domain-level and
 * unobserved task exceptions are only logged.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CyteVel.Services;

namespace CyteVel
{
    /// <summary>
    /// 应用程序入口，负责全局异常处理与渠道初始化
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// HResult compared against dispatcher exceptions; matching failures are logged but never
        /// shown to the user.
        /// </summary>
        private const int UceerrRenderThreadFailure = -2003303418;
        private static readonly TimeSpan RuntimeErrorDialogThrottle = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Starts at MinValue so the first runtime error always passes the throttle.
        /// </summary>
        private static DateTime lastRuntimeErrorDialogUtc = DateTime.MinValue;
        /// <summary>
        /// Set while the warning MessageBox is open; its nested message loop can dispatch further
        /// failures, and this flag stops them from stacking more dialogs.
        /// </summary>
        private static bool isRuntimeErrorDialogOpen;

        /// <summary>
        /// 启动时注册全局异常处理并初始化渠道配置
        /// </summary>
        /// <param name="e">启动事件参数</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            AppLogger.Info($"Application startup. baseDirectory={AppContext.BaseDirectory}, currentDirectory={Environment.CurrentDirectory}, os={Environment.OSVersion}, args={string.Join(" ", e.Args)}");
            try
            {
                // Runs before base.OnStartup, so if it throws, the Startup event is never raised
                // and the process exits with code -1 after the user is told where the log file is.
                AppChannelService.Initialize();
                AppLogger.Info("Application channel initialized. appId=" + AppConfig.AppId + ", market=" + AppConfig.Market);
                base.OnStartup(e);
            }
            catch (Exception exception)
            {
                AppLogger.Error("Application startup failed.", exception);
                ShowStartupError();
                Shutdown(-1);
            }
        }

        /// <summary>
        /// 处理 UI 线程未处理异常
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">异常事件参数</param>
        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Error("Application dispatcher unhandled exception.", e.Exception);
            if (IsNoisyRenderThreadFailure(e.Exception))
            {
                e.Handled = true;
                return;
            }

            if (ShouldShowRuntimeError())
            {
                ShowRuntimeError();
            }

            // Handled is set even when the dialog is throttled, so the dispatcher keeps running
            // instead of ending the app.
            e.Handled = true;
        }

        /// <summary>
        /// 判断是否为可忽略的渲染线程异常
        /// </summary>
        /// <param name="exception">异常</param>
        /// <returns>是否为渲染线程异常</returns>
        private static bool IsNoisyRenderThreadFailure(Exception exception)
        {
            return exception.HResult == UceerrRenderThreadFailure;
        }

        /// <summary>
        /// 记录应用域未处理异常
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">异常事件参数</param>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed object and need not be an Exception, so the fallback logs
            // its string form; this event cannot stop termination, so it only logs.
            if (e.ExceptionObject is Exception exception)
            {
                AppLogger.Error("Application domain unhandled exception.", exception);
                return;
            }

            AppLogger.Error($"Application domain unhandled exception. value={e.ExceptionObject}", null);
        }

        /// <summary>
        /// 记录未观察的任务异常
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">异常事件参数</param>
        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            AppLogger.Error("Application unobserved task exception.", e.Exception);
            e.SetObserved();
        }

        /// <summary>
        /// 显示启动失败提示
        /// </summary>
        private static void ShowStartupError()
        {
            MessageBox.Show("应用启动失败，请将日志文件发给客服：" + AppLogger.CurrentLogFilePath, "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// 显示运行时错误提示，避免重复弹出
        /// </summary>
        private static void ShowRuntimeError()
        {
            if (isRuntimeErrorDialogOpen)
            {
                return;
            }

            try
            {
                isRuntimeErrorDialogOpen = true;
                MessageBox.Show("操作失败，请稍后重试。", "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Reset in finally so a failing MessageBox call cannot block every later dialog.
                isRuntimeErrorDialogOpen = false;
            }
        }

        /// <summary>
        /// 按节流间隔判断是否显示运行时错误提示
        /// </summary>
        /// <returns>是否显示</returns>
        private static bool ShouldShowRuntimeError()
        {
            // Example: an error at t=0s shows the dialog and stamps t=0s, one at t=30s is
            // suppressed, and one at t=65s shows again; only shown dialogs move the stamp.
            DateTime now = DateTime.UtcNow;
            if (now - lastRuntimeErrorDialogUtc < RuntimeErrorDialogThrottle)
            {
                return false;
            }

            lastRuntimeErrorDialogUtc = now;
            return true;
        }
    }
}
