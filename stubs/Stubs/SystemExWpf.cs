// Stand-in for the host's WELNEVEL.SystemEx.WPF library: a relay command and the theme hook.
using System;
using System.Windows;
using System.Windows.Input;

namespace WELNEVEL.SystemEx.WPF
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> execute;
        readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }

    public class ThemeChangedEventArgs : EventArgs
    {
    }

    /// <summary>The stand-in host has one theme and never changes it, so ThemeChanged is never
    /// raised and no theme holds extra dictionaries.</summary>
    public static class Theme
    {
        public static event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        public static ResourceDictionary GetThemeResourceDictionary(string resourcePath, string themeName)
        {
            return new ResourceDictionary();
        }
    }
}
