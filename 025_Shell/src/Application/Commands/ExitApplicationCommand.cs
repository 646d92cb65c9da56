/*
 * Tray command that asks the application to exit by broadcasting a message on the default MVVM
 * Light messenger instead of closing anything itself; the work runs on a thread-pool task, and a
 * failure is only logged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Application.Commands
{
    [ExcludeFromCodeCoverage]
    public class ExitApplicationCommand : CommandBase<ExitApplicationCommand>
    {
        public override void Execute(object parameter)
        {
            // Execute returns at once, and because Send calls its recipients synchronously,
            // handlers for "ExitApplication" run on this background thread, not the UI thread.
            Task task = Task.Factory.StartNew(() =>
                {
                    Logger.Write("ExitApplicationCommand Execute");
                    Messenger.Default.Send("Exit application", "ExitApplication");
                    CommandManager.InvalidateRequerySuggested();
                });
            // OnlyOnFaulted limits this to tasks that threw, and only the inner exception's
            // message is logged.
            task.ContinueWith(
                o => {
                    if (o.Exception != null)
                    {
                        Logger.Write(string.Format("ExitApplicationCommand.Execute: Got an exception: {0}",
                            o.Exception.InnerException.Message));
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Always true, so the menu item is never disabled.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
