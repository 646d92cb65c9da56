using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Application.Commands
{
    [ExcludeFromCodeCoverage]
    public class ShowDashboardCommand : CommandBase<ShowDashboardCommand>
    {
        public override void Execute(object parameter)
        {
            // Recipients registered for the token "ShowDashboard" are invoked on this background
            // thread when Send runs.
            Task task = Task.Factory.StartNew(() =>
                {
                    // The text says show/hide because the listener decides which one happens; it
                    // is logged under category "RI".
                    Logger.Write("[Track:UI Interaction.Show/hide dashboard (from system tray)]", "RI");
                    Messenger.Default.Send("Show Dashboard", "ShowDashboard");
                    CommandManager.InvalidateRequerySuggested();
                });
            // Continues only on fault, logging the inner exception's message and swallowing the
            // error.
            task.ContinueWith(
                o => {
                    if (o.Exception != null)
                    {
                        Logger.Write(string.Format("ShowDashboardCommand.Execute: Got an exception: {0}",
                            o.Exception.InnerException.Message));
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Always true, so the command can always run.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
