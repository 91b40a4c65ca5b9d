/*
 * Collects an email and password, switches between signing in and creating an account, calls the
 * matching Api method and passes the result to App.SignedIn. Closing the window without a
 * successful sign-in exits the whole app.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SPlug.Desktop.Services;

namespace SPlug.Desktop;

public partial class LoginWindow : Window
{
    /// <summary>
    /// False means sign in; Mode_Click flips it and relabels the window.
    /// </summary>
    private bool _registerMode;
    private bool _signedIn;

    public LoginWindow()
    {
        InitializeComponent();
        EmailBox.Text = App.Settings.Email ?? "";
        // Just the email box when it's empty, else the password.
        Loaded += (_, _) =>
        {
            if (EmailBox.Text.Length > 0)
                PasswordBox.Focus();
            else
                EmailBox.Focus();
        };
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        _registerMode = !_registerMode;
        ModeTitle.Text = _registerMode ? "Create your account" : "Sign in";
        SubmitButton.Content = _registerMode ? "Create account" : "Sign in";
        ModeButton.Content = _registerMode ? "Have an account? Sign in" : "New to SPlug? Create an account";
        // Hides an error left over from the other mode.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the password box submits the same way as the button, including the empty-field
        // check, and not while the disabled button shows a request in flight.
        if (e.Key == Key.Enter && SubmitButton.IsEnabled) Submit_Click(sender, e);
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (email.Length == 0 || password.Length == 0)
        {
            ShowError("Enter your email and password.");
            return;
        }

        // Disabling the button also blocks Enter in PasswordBox_KeyDown until the request
        // finishes.
        SubmitButton.IsEnabled = false;
        SubmitButton.Content = _registerMode ? "Creating…" : "Signing in…";
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            var auth = _registerMode
                ? await App.Api.RegisterAsync(email, password)
                : await App.Api.LoginAsync(email, password);
            // Set before SignedIn and Close, because Close runs OnClosing, which would otherwise
            // exit the app.
            _signedIn = true;
            App.Current.SignedIn(auth, email);
            Close();
        }
        catch (ApiException err)
        {
            ShowError(err.Message);
        }
        finally
        {
            // Runs on failure and also after a successful Close, restoring the label for the
            // current mode.
            SubmitButton.IsEnabled = true;
            SubmitButton.Content = _registerMode ? "Create account" : "Sign in";
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Closing without signing in means nothing to show.
        if (!_signedIn) App.Current.ExitApp();
    }
}
