/*
 * Asks for credentials to reconnect to a fixed FTP host, showing the host read-only in intent and
 * pre-filling the current user. Login builds an AsyncFtpClient with the shared settings and
 * connects. On success, it exposes the client through ConnectedClient and closes with DialogResult
 * true. The window does not dispose that client.
 */
using System.Windows;
using System.Windows.Controls;
using FluentFTP;
using ZenveTro.Localization;

namespace ZenveTro;

public partial class ReloginWindow : Window
{
    private string _host;
    public AsyncFtpClient? ConnectedClient { get; private set; }
    /// <summary>
    /// User and Pass read the boxes when accessed, so after the dialog returns they give what was
    /// last typed, with the user trimmed.
    /// </summary>
    public string User => txtUser.Text.Trim();
    public string Pass => txtPass.Password;

    public ReloginWindow(string host, string currentUser)
    {
        InitializeComponent();
        _host = host;
        txtHost.Text = host;
        txtUser.Text = currentUser;
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        string user = txtUser.Text.Trim();
        string pass = txtPass.Password;
        // An empty user ID stops before any connection is attempted; an empty password is allowed.
        if (string.IsNullOrEmpty(user)) { txtStatus.Text = L.T("사용자 ID를 입력하세요."); return; }

        btnLogin.IsEnabled = false;
        txtStatus.Text = L.T("재연결 중...");
        AsyncFtpClient? client = null;
        try
        {
            // The client is kept only on success; on failure or exception it is disposed, and the
            // button is re-enabled for another try.
            client = new AsyncFtpClient(_host, user, pass);
            FtpClientSettings.Apply(client);
            // Port 21 is set only when the host string has no colon; otherwise the port stays as
            // it is after FtpClientSettings.Apply.
            if (!_host.Contains(':')) client.Port = 21;
            await client.Connect();
            if (client.IsConnected) { ConnectedClient = client; DialogResult = true; Close(); }
            else { client.Dispose(); txtStatus.Text = L.T("연결 실패"); btnLogin.IsEnabled = true; }
        }
        catch (System.Exception ex) { client?.Dispose(); txtStatus.Text = L.F($"오류: {ex.Message}"); btnLogin.IsEnabled = true; }
    }
}
