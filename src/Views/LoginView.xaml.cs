/*
 * Runs a phone-number login with an SMS verification code. The constructor fills in the last
 * successfully used mobile number and shows the environment switcher only when the session store
 * allows switching. Sending a code posts the mobile number without a token and, on success, starts
 * a 60-second countdown that keeps the send button disabled. Logging in posts the mobile number
 * and code, copies the returned mobile, token and id into the session data, resets VipCache, saves
 * and asks the controller to show home. SetBusy and the countdown share _countdown so that ending
 * a busy state does not re-enable the send button early.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxmeVel.Windows.AppFlow;
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Views;

public partial class LoginView : UserControl
{
    private readonly AppController _controller;
    /// <summary>
    /// Seconds left before another code can be requested; zero means no countdown is running, which
    /// SetBusy relies on.
    /// </summary>
    private int _countdown;

    public LoginView(AppController controller)
    {
        InitializeComponent();
        _controller = controller;
        PhoneTextBox.Text = _controller.SessionStore.Data.LastSuccessfulLoginMobile;
        EnvironmentPanel.Visibility = _controller.SessionStore.CanSwitchEnvironment
            ? Visibility.Visible
            : Visibility.Collapsed;
        StyleEnvironmentButtons();
    }

    private void OnTestEnvironmentClick(object sender, RoutedEventArgs eventArgs) =>
        SwitchEnvironment("test");

    private void OnOnlineEnvironmentClick(object sender, RoutedEventArgs eventArgs) =>
        SwitchEnvironment("online");

    private void SwitchEnvironment(string environment)
    {
        // The controller is called only for a real change; clicks on the current environment, or
        // while switching is disabled, do nothing.
        if (!_controller.SessionStore.CanSwitchEnvironment || _controller.SessionStore.CurrentEnvironment == environment)
            return;
        _controller.SwitchEnvironment(environment);
    }

    private void StyleEnvironmentButtons()
    {
        StyleEnvironmentButton(
            TestEnvironmentButton,
            _controller.SessionStore.CurrentEnvironment == "test");
        StyleEnvironmentButton(
            OnlineEnvironmentButton,
            _controller.SessionStore.CurrentEnvironment == "online");
    }

    private static void StyleEnvironmentButton(Button button, bool selected)
    {
        // For example, the selected test button gets PrimaryLightBrush as its background and
        // PrimaryBrush as its border and text, while the other button gets WhiteBrush,
        // InputBorderBrush and SecondaryBrush.
        button.SetResourceReference(
            BackgroundProperty,
            selected ? "PrimaryLightBrush" : "WhiteBrush");
        button.SetResourceReference(
            BorderBrushProperty,
            selected ? "PrimaryBrush" : "InputBorderBrush");
        button.SetResourceReference(
            ForegroundProperty,
            selected ? "PrimaryBrush" : "SecondaryBrush");
    }

    private async void OnSendCodeClick(object sender, RoutedEventArgs eventArgs)
    {
        if (!ValidatePhone())
            return;

        SetBusy(true);
        try
        {
            var success = await _controller.ApiClient.PostAsync<bool>(
                "/user/sendVerifyCode",
                new { mobile = PhoneTextBox.Text },
                _controller.SessionStore.CurrentExamBankId,
                requiresToken: false);
            // When the server returns false, no message is shown and no countdown starts.
            if (success)
            {
                MessageText.Foreground = System.Windows.Media.Brushes.SeaGreen;
                MessageText.Text = "验证码已发送";
                // Not awaited: RunCountdownAsync sets _countdown to 60 before its first await, so
                // the finally block's SetBusy(false) leaves the send button disabled.
                _ = RunCountdownAsync();
            }
        }
        catch (Exception exception)
        {
            ShowError("获取验证码失败：" + exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnLoginClick(object sender, RoutedEventArgs eventArgs)
    {
        if (!ValidatePhone())
            return;
        if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
        {
            ShowError("请输入验证码");
            return;
        }
        // IsChecked is a nullable bool, so comparing it to true also rejects the indeterminate
        // null state.
        if (AgreementCheckBox.IsChecked != true)
        {
            ShowError("请先同意用户协议和隐私协议");
            return;
        }

        SetBusy(true);
        try
        {
            var response = await _controller.ApiClient.PostAsync<LoginResponse>(
                "/user/loginByVerifyCode",
                new { mobile = PhoneTextBox.Text, verifyCode = CodeTextBox.Text },
                _controller.SessionStore.CurrentExamBankId,
                requiresToken: false);

            _controller.SessionStore.Data.Mobile = response.Mobile;
            _controller.SessionStore.Data.Token = response.Token;
            _controller.SessionStore.Data.UserId = response.Id;
            // Only after the session data is saved is the home view requested, so a failing Save
            // shows a login error instead.
            _controller.SessionStore.Data.VipCache = "";
            _controller.SessionStore.Save();
            _controller.ShowHome();
        }
        catch (Exception exception)
        {
            ShowError("登录失败：" + exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private bool ValidatePhone()
    {
        // Exactly 11 characters, each passing char.IsDigit, which also accepts non-ASCII decimal
        // digits; a 10-digit entry is rejected.
        if (PhoneTextBox.Text.Length == 11 && PhoneTextBox.Text.All(char.IsDigit))
            return true;
        ShowError("请输入正确的 11 位手机号");
        return false;
    }

    private async Task RunCountdownAsync()
    {
        _countdown = 60;
        // Shows "60s" down to "1s", one per second, and then restores the label after about 60
        // seconds.
        while (_countdown > 0)
        {
            SendCodeButton.IsEnabled = false;
            SendCodeButton.Content = $"{_countdown}s";
            await Task.Delay(1000);
            _countdown--;
        }
        SendCodeButton.Content = "获取验证码";
        SendCodeButton.IsEnabled = true;
    }

    private void SetBusy(bool busy)
    {
        LoginButton.IsEnabled = !busy;
        // During a countdown the send button is left alone; only the login button follows the busy
        // state.
        if (_countdown == 0)
            SendCodeButton.IsEnabled = !busy;
        LoginButton.Content = busy ? "请稍候…" : "登录 / 注册";
    }

    private void ShowError(string message)
    {
        // Errors and the SeaGreen success notice share MessageText, so the latest message replaces
        // the previous one.
        MessageText.Foreground = System.Windows.Media.Brushes.IndianRed;
        MessageText.Text = message;
    }
}
