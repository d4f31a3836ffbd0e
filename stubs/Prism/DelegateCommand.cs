// 替身：Prism.Commands.DelegateCommand / DelegateCommand<T>（Prism.Core 包，本机的 NuGet 源不提供），只含本库调用到的成员。
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>把命令的执行与可执行判断委托给两个方法。</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action execute) : this(execute, () => true) { }

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute));
        }

        public void Execute() => _execute();

        public bool CanExecute() => _canExecute();

        /// <summary>通知绑定方重新询问 CanExecute。</summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        void ICommand.Execute(object parameter) => Execute();

        bool ICommand.CanExecute(object parameter) => CanExecute();
    }

    /// <summary>带一个参数的命令。</summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        /// <summary>
        /// Handlers are dropped here. Prism's DelegateCommand&lt;T&gt; keeps them and raises them.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public void Execute(T parameter) => _execute(parameter);

        void ICommand.Execute(object parameter) => Execute((T)parameter);

        bool ICommand.CanExecute(object parameter) => true;
    }
}
