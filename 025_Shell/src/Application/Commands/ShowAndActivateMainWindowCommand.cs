/*
 * Tray command that asks for the main window to be shown and activated by sending a message on the
 * default messenger. The command only records the interaction and raises the request; it never
 * touches the window itself.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Application.Commands
{
    [ExcludeFromCodeCoverage]
    public class ShowAndActivateMainWindowCommand : CommandBase<ShowAndActivateMainWindowCommand>
    {
        public override void Execute(object parameter)
        {
            // Execute returns without waiting, and subscribers to "ShowAndActivateMainWindow" run
            // on the pool thread, so any window work they do must be dispatched to the UI thread.
            Task task = Task.Factory.StartNew(() =>
                {
                    // The second argument is the log category "RI" for this tracked UI
                    // interaction.
                    Logger.Write("[Track:UI Interaction.Show main window (from system tray)]", "RI");
                    Messenger.Default.Send("Show window", "ShowAndActivateMainWindow");
                    CommandManager.InvalidateRequerySuggested();
                });
            // Runs only if the task faulted; the error is logged and not rethrown.
            task.ContinueWith(
                o => {
                    if (o.Exception != null)
                    {
                        Logger.Write(string.Format("ShowAndActivateMainWindowCommand.Execute: Got an exception: {0}",
                            o.Exception.InnerException.Message));
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Always true, so the command is always available.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
