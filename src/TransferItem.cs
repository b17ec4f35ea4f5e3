/*
 * Holds one transfer queue entry for data binding. Status, progress, speed and the current flag
 * raise PropertyChanged through Set. The path, name, direction and icon properties raise no
 * notification when they change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace ZenveTro;

/// <summary>전송 큐의 한 항목. Status/Direction은 L.K 키로 두고 화면에서 번역한다.</summary>
public sealed class TransferItem : INotifyPropertyChanged
{
    private string? status;
    private double progress;
    private string? speedStr;
    private bool isCurrent;

    public string LocalPath { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public ImageSource? FileIcon { get; set; }

    public string? Status { get => status; set => Set(ref status, value); }

    /// <summary>0~100.</summary>
    public double Progress
    {
        get => progress;
        // ProgressText is computed from Progress, so its change is raised only when Progress
        // actually changed.
        set { if (Set(ref progress, value)) OnPropertyChanged(nameof(ProgressText)); }
    }

    /// <summary>
    /// The value is clamped and then rounded with no decimals, so 104.6 shows "100%" and 33.4 shows
    /// "33%".
    /// </summary>
    public string ProgressText => $"{Math.Clamp(Progress, 0, 100):F0}%";

    public string? SpeedStr { get => speedStr; set => Set(ref speedStr, value); }

    /// <summary>전송 창이 지금 보여 주는 항목.</summary>
    public bool IsCurrent { get => isCurrent; set => Set(ref isCurrent, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        // Setting an equal value returns false and raises nothing. The property name comes from
        // CallerMemberName.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(property!);
        return true;
    }
}
