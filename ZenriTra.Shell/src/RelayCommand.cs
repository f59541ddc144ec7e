namespace ZenriTra.Shell
{
    /// <summary>Minimal command implementation.</summary>
    public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// Raised only through RaiseCanExecuteChanged; nothing here watches the predicate.
        /// </summary>
        public event EventHandler? CanExecuteChanged;
        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
        public void Execute(object? parameter) => execute();
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Async command: <c>async void</c> here is the standard command binding shape.
    /// Re-entry is blocked while the previous execution runs, so rapid clicks on Fill Form
    /// or Export cannot start two engine runs over the same field collection at once.
    /// </summary>
    public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// A plain field with no locking; it is read and set wherever Execute and CanExecute are
        /// called.
        /// </summary>
        private bool _running;

        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => !_running && (canExecute?.Invoke() ?? true);

        public async void Execute(object? parameter)
        {
            // Execute can be called directly, without a CanExecute check from a binding, so
            // re-entry is refused here too.
            if (!CanExecute(parameter)) return;
            _running = true;
            // Bound controls disable as soon as the run starts.
            RaiseCanExecuteChanged();
            try { await execute(); }
            finally
            {
                // Reset in finally so a throwing task never leaves the command disabled; the
                // exception still surfaces from the async void method.
                _running = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
