using System;
using System.Windows.Input;
using System.Windows.Markup;

namespace Shell.Application.Commands
{
    /// <summary>
    /// A command that XAML can use as a markup extension, e.g. Command="{commands:ShowDashboardCommand}";
    /// every use gets the one instance of the command.
    /// </summary>
    public abstract class CommandBase<T> : MarkupExtension, ICommand where T : class, ICommand, new()
    {
        private static T command;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return command ?? (command = new T());
        }

        public abstract void Execute(object parameter);

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
