/*
 * Backs the login window. The login command checks the stored email and password, builds an API
 * client for the production or test URL, and keeps it in the shared GlobalContext only if the
 * login call returns a result. The log-out command drops that client. IsLogged and Alias read
 * GlobalContext directly, so any code that sets or clears the client changes them. Every path ends
 * with a dialog, and a success, a log-out or an exception also closes the window through
 * CloseAction.
 */
using System;
using System.Collections;
using System.Windows.Input;
using DrateVex.Core;
using DrateVex.Core.Common;
using DrateVex.Core.Models;
using DrateVex.UserInterface.Utils;
using Evnovo.Api.Http;
using Microsoft.Extensions.Logging;

namespace DrateVex.UserInterface.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        public Settings Settings => GlobalContext.Settings;
        public bool IsLogged => GlobalContext.ApiRequest != null;
        public string Alias => GlobalContext.ApiRequest?.CurrentUser?.Alias;

        public LoginViewModel() : base(false)
        {
        }

        public ICommand LoginCommand
        {
            get
            {
                // A new command object is built on each read of the property, and its predicate
                // always allows execution.
                return new RelayCommand(param => Login(), param => true);
            }
        }

        public ICommand LogOutCommand
        {
            get
            {
                return new RelayCommand(async param =>
                {
                    // Logout is called only when a client exists, but the confirmation dialog and
                    // the window close happen either way.
                    if (GlobalContext.ApiRequest != null)
                    {
                        GlobalContext.ApiRequest.Logout();
                        GlobalContext.ApiRequest = null;
                    }
                   
                    await OpenDialog("", $"You've been successfully disconnected");
                    this.CloseAction();
                }, param => true);
            }
        }

        /// <summary>
        /// Does nothing when a client is already stored. Empty fields or a rejected login reset
        /// IsBusy and return with the window still open, while the catch path also closes it.
        /// </summary>
        private async void Login()
        {
            try
            {
                if (IsLogged == false)
                {
                    IsBusy = true;
                    //Validate
                    if (string.IsNullOrEmpty(GlobalContext.Settings.Email))
                    {
                        await OpenDialog("", $"Username cannot be empty!");
                        IsBusy = false;
                        return;
                    }

                    if (string.IsNullOrEmpty(GlobalContext.Settings.Password))
                    {
                        await OpenDialog("", $"Password cannot be empty!");
                        IsBusy = false;
                        return;
                    }

                    var apiUrl = Settings.IsProductionEnvironment ? GlobalContext.ProductionApiUrl : GlobalContext.TestApiUrl;
                    // The client is stored in GlobalContext before the login call, so IsLogged
                    // already reads true while the call is in progress. It goes back to null on
                    // rejection or on an exception.
                    GlobalContext.ApiRequest = new ApiRequest(Settings.Email, Settings.Password, GlobalContext.ApiRequesterId, GlobalContext.ApiVersion, apiUrl, new ConditionalLogger());

                    Logger.Debug("Logging in: " + Settings.Email);
                    // A null result from Login counts as a failed login.
                    var loginSuccess = await GlobalContext.ApiRequest.Login() != null;
                    if (loginSuccess == false)
                    {
                        GlobalContext.ApiRequest = null;
                        await OpenDialog("", $"Username and/or Password are incorrect!");
                        IsBusy = false;
                        return;
                    }

                    // With remember off, the credentials are blanked before saving so they are not
                    // persisted. The client has already been built with them.
                    if (Settings.IsRemember == false)
                    {
                        Settings.Email = string.Empty;
                        Settings.Password = string.Empty;
                    }
                    Settings.Save(Settings);

                    await OpenDialog("", $"Login was successful!");
                    IsBusy = false;
                    this.CloseAction();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from building the client or saving settings,
                // discards the client so IsLogged reads false.
                GlobalContext.ApiRequest = null;
                await OpenDialog("", ex.Message);
                Logger.Debug("Login exception", ex);
                IsBusy = false;
                this.CloseAction();
            }
        }

        /// <summary>
        /// Logger handed to the API client. It reports every level as enabled and, only while
        /// Settings.DebugMode is on, formats each entry and appends the text to LogDataQueue.
        /// </summary>
        private class ConditionalLogger : ILogger
        {
            public System.Collections.Queue LogDataQueue = new System.Collections.Queue();

            public IDisposable BeginScope<TState>(TState state)
            {
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                return true;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!GlobalContext.Settings.DebugMode)
                {
                    return;
                }
                string log = string.Empty;

                // Without a formatter the state's ToString is used, and a null state becomes an
                // empty string.
                if (formatter != null)
                    log = formatter(state, exception);
                else
                    log = state?.ToString() ?? string.Empty;

                LogDataQueue.Enqueue(log);
            }
        }
    }
}
