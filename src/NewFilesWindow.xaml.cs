/*
 * Shows a list of new-file events and turns the window's buttons into calls on three delegates
 * from the caller: navigate, delete one, and clear all. The window keeps no list of its own. It
 * only reads the current selection and passes it on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace ZenveTro;

/// <summary>신규파일 목록. 이동·삭제·모두 지우기는 MainWindow가 넘겨준 동작으로 처리한다.</summary>
public partial class NewFilesWindow : Window
{
    private readonly Action<NewFileEvent> _navigate;
    private readonly Func<NewFileEvent, Task> _delete;
    private readonly Func<Task> _clear;

    public NewFilesWindow(IEnumerable<NewFileEvent> events, Action<NewFileEvent> navigate, Func<NewFileEvent, Task> delete, Func<Task> clear)
    {
        InitializeComponent();
        _navigate = navigate;
        _delete = delete;
        _clear = clear;
        // The main window's collection is shown as is, so deletes and new events appear at once.
        lvEvents.ItemsSource = events;
    }

    /// <summary>
    /// Double-clicking a row does the same as the Go button, so when no event is selected nothing
    /// happens.
    /// </summary>
    private void LvEvents_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => BtnGo_Click(sender, e);

    private void BtnGo_Click(object sender, RoutedEventArgs e)
    {
        if (lvEvents.SelectedItem is NewFileEvent item) _navigate(item);
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (lvEvents.SelectedItem is NewFileEvent item) await _delete(item);
    }

    private async void BtnClear_Click(object sender, RoutedEventArgs e) => await _clear();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
