/*
 * Code-behind of the main window, only for what WPF cannot bind: it sets the view model, passes the
 * PasswordBox values to it (login, change password, staff account; the staff one is cleared when
 * the view model resets its form, the change-password ones when its dialog opens or closes) and
 * shows the login notice HTML in the WebBrowser whenever it changes.
 */
using System.ComponentModel;
using System.Windows;
using AppWin.ViewModels;

namespace AppWin;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
        ViewModel.UserFormResetRequested += () => UserPasswordBox.Clear();
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ShowLoginHtml();
    }

    private MainViewModel ViewModel => (MainViewModel)DataContext;

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.LoginHtml))
            ShowLoginHtml();
        // The view model clears the three inputs when the dialog opens or closes; the boxes follow.
        if (e.PropertyName == nameof(MainViewModel.IsChangePasswordOpen))
        {
            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
        }
    }

    private void ShowLoginHtml()
    {
        // NavigateToString hands the page over as UTF-8, so the page declares it for the Vietnamese text.
        if (!string.IsNullOrWhiteSpace(ViewModel.LoginHtml))
            LoginHtmlBrowser.NavigateToString(
                "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">" + ViewModel.LoginHtml);
    }

    private void OnLoginPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.Password = LoginPasswordBox.Password;

    private void OnCurrentPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.CurrentPasswordInput = CurrentPasswordBox.Password;

    private void OnNewPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.NewPasswordInput = NewPasswordBox.Password;

    private void OnConfirmPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.ConfirmPasswordInput = ConfirmPasswordBox.Password;

    private void OnUserPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.UserPassword = UserPasswordBox.Password;
}
