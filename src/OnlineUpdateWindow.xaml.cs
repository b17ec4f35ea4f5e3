/*
 * Shows the client update dialog in one of two modes. With no update found, it reports the current
 * version, hides the install button and turns the other button into a close button. With an
 * update, it shows the version change and lists each Korean manifest note as a bullet line.
 * Install never installs anything itself: it sets DialogResult to true for the caller, and it
 * refuses while the owner reports transfers in progress.
 */
using System;
using System.Windows;
using ZenveTro.Updates;
using ZenveTro.Localization;

namespace ZenveTro;

public partial class OnlineUpdateWindow : Window
{
    private readonly MainWindow owner;
    private readonly FoundClientUpdate? available;

    public OnlineUpdateWindow(MainWindow owner, FoundClientUpdate? available, string? message = null)
    {
        InitializeComponent(); Owner = owner; this.owner = owner; this.available = available;
        if (available == null)
        {
            VersionText.Text = L.F($"현재 버전 V{OnlineUpdateService.CurrentVersion}");
            DetailText.Text = message ?? L.T("현재 최신 버전을 사용 중입니다.");
            NotesText.Text = L.T("새로운 업데이트 내역이 없습니다.");
            InstallButton.Visibility = Visibility.Collapsed;
            LaterButton.Content = L.T("닫기");
            return;
        }
        VersionText.Text = L.F($"V{OnlineUpdateService.CurrentVersion}  →  V{available.Manifest.Version}");
        DetailText.Text = L.T("새로운 업데이트가 있습니다. 아래 패치 내용을 확인한 후 설치할지 선택하세요.");
        // Array.ConvertAll prefixes every note, and joining with newlines gives one bullet per
        // line; an empty notes array leaves the text empty.
        NotesText.Text = string.Join("\n", Array.ConvertAll(available.Manifest.NotesKo, note => "•  " + note));
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e) => Close();
    private void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (available == null) return;
        if (owner.HasTransfersForOnlineUpdate())
        {
            DetailText.Text = L.T("파일 전송 중에는 업데이트할 수 없습니다. 전송 완료 후 다시 시도해 주세요.");
            return;
        }
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
