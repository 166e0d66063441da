/*
 * Starts the WinUI app from a custom entry point and records startup progress in a log file beside
 * the executable. The log is started fresh at launch and then appended to after COM wrapper setup,
 * and again inside the Application.Start callback before and after the App is constructed. Startup
 * exceptions are appended with their details, and TryLog keeps failed log writes from stopping
 * startup.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using System;
using System.IO;
using System.Threading;

namespace CatPawPlayer.WinUI
{
    public static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // ログファイル
            var logPath = Path.Combine(AppContext.BaseDirectory, Resources2.LocalizedStrings.aP());
            try
            {
                // WriteAllText replaces any earlier log, so each launch begins a new file that the
                // later steps append to.
                TryLog(() => File.WriteAllText(logPath, $"{Resources2.LocalizedStrings.bQ()}{DateTime.Now}{Resources2.LocalizedStrings.au()}"));
                WinRT.ComWrappersSupport.InitializeComWrappers();
                TryLog(() => File.AppendAllText(logPath, Resources2.LocalizedStrings.bq()));
                
                Application.Start((p) =>
                {
                    try
                    {
                        TryLog(() => File.AppendAllText(logPath, Resources2.LocalizedStrings.xd()));
                        // This context is installed before new App() so that continuations posted
                        // through SynchronizationContext run on this thread's dispatcher queue.
                        var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                        SynchronizationContext.SetSynchronizationContext(context);
                        new App();
                        TryLog(() => File.AppendAllText(logPath, Resources2.LocalizedStrings.xE()));
                    }
                    catch (Exception ex)
                    {
                        TryLog(() => File.AppendAllText(logPath, $"{Resources2.LocalizedStrings.xe()}{ex}{Resources2.LocalizedStrings.au()}"));
                    }
                });
            }
            catch (Exception ex)
            {
                TryLog(() => File.AppendAllText(logPath, $"{Resources2.LocalizedStrings.bR()}{ex}{Resources2.LocalizedStrings.au()}"));
            }
        }

        /// <summary>
        /// Only IO and access errors are swallowed, so any other exception from the write still
        /// reaches the caller's catch block.
        /// </summary>
        private static void TryLog(Action write)
        {
            try
            {
                write();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
