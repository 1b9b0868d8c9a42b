using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using System.Threading;

namespace SolleTor.Keeper.EM
{
    /// <summary>
    /// Explicit entry point that initializes the WinRT COM wrappers and starts
    /// the WinUI application.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Wires WinRT COM wrappers and starts the WinUI application message
        /// loop on the caller's thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Set before any Windows App SDK type loads so the runtime resolves its files from the
            // application folder.
            Environment.SetEnvironmentVariable(
                "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
                AppContext.BaseDirectory);
            // Must run before Application.Start so WinRT objects get their managed wrappers.
            ComWrappersSupport.InitializeComWrappers();

            Application.Start(_ =>
            {
                // Lets awaits on the UI thread resume through its dispatcher queue.
                DispatcherQueueSynchronizationContext context =
                    new DispatcherQueueSynchronizationContext(
                        DispatcherQueue.GetForCurrentThread());
                SynchronizationContext.SetSynchronizationContext(context);

                new App();
            });
        }
    }
}
