/*
 * Abstract base for WPF view models that shows progress through IsBusy and LoadingText, both
 * raising PropertyChanged. Its load command checks login, then runs the LoadedAction hook. Its
 * close commands set the shared AbortToken before running the BeforeCloseAction hook, and
 * CloseCommand then calls the view-supplied CloseAction. Messages are shown through the MahApps
 * dialog coordinator, with this view model as context.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using DrateVex.Core;
using DrateVex.Core.Common;
using DrateVex.Core.Helpers;
using DrateVex.UserInterface.Utils;
using MahApps.Metro.Controls.Dialogs;

namespace DrateVex.UserInterface.ViewModels
{
    /// <summary>
    /// View model containing base properties and functionality of other view models
    /// </summary>
    public abstract class BaseViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public bool RequireLogged { get; }
        /// <summary>
        /// Each view model creates one token in the uncancelled state, and the close commands set
        /// it; nothing here resets it, so a closed view model stays aborted.
        /// </summary>
        protected CancelationToken AbortToken { get; }

        private bool _isBusy;

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        private string _loadingText;

        public string LoadingText
        {
            get => _loadingText;
            set
            {
                _loadingText = value;
                Logger.Debug($"Loading step: {_loadingText}");
                OnPropertyChanged(nameof(LoadingText));
            }
        }

        public BaseViewModel(bool requireLogged)
        {
            RequireLogged = requireLogged;
            AbortToken = new CancelationToken { Cancel = false };
        }

        public ICommand LoadedCommand
        {
            get
            {
                // Each read of the property builds a new RelayCommand, and its can-execute check
                // always returns true.
                return new RelayCommand(async param =>
                {
                    // Login is checked only when RequireLogged is set; without an ApiRequest the
                    // user sees a message, the view closes, and LoadedAction never runs.
                    if (GlobalContext.ApiRequest == null && RequireLogged)
                    {
                        await _dialogCoordinator.ShowMessageAsync(this, "", "Please login before synchronize!");
                        CloseAction();
                        return;
                    }
                    LoadedAction(param);
                }
                    , param => true);
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return new RelayCommand(param =>
                    {
                        // Cancel is set first so that running work and the BeforeCloseAction hook
                        // already see the abort.
                        AbortToken.Cancel = true;
                        BeforeCloseAction(param);
                        CloseAction();
                    }
                    , param => true);
            }
        }

        public ICommand BeforeCloseCommand
        {
            get
            {
                // Same as CloseCommand, but the view is left open, so closing is up to the caller.
                return new RelayCommand(param =>
                    {
                        AbortToken.Cancel = true;
                        BeforeCloseAction(param);
                    }
                    , param => true);
            }
        }

        /// <summary>
        /// Both LoadedCommand and CloseCommand call this without a null check, so the view must
        /// assign it before either command runs.
        /// </summary>
        public Action CloseAction { get; set; }
        public virtual void LoadedAction(object param)
        {
        }
        public virtual void BeforeCloseAction(object param)
        {
        }

        public virtual event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public event EventHandler CloseView;
        /// <summary>
        /// Raises CloseView with null event args; it is separate from CloseAction.
        /// </summary>
        protected void OnCloseView()
        {
            CloseView?.Invoke(this, null);
        }

        /// <summary>
        /// Dialogs are shown with this view model as context, so MahApps needs the hosting view to
        /// be registered for dialog participation.
        /// </summary>
        protected readonly IDialogCoordinator _dialogCoordinator = DialogCoordinator.Instance;

        public async Task OpenDialog(string title, string message)
        {
            Logger.Debug($"Open dialog: {title} {message}");
            await _dialogCoordinator.ShowMessageAsync(this, title, message);
        }
        
    }
}
