using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;

namespace ZenveTro;

/// <summary>여러 항목을 한 번의 Reset 알림으로 추가하는 컬렉션(큰 목록을 그릴 때 행마다 알리지 않는다).</summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void AddRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        foreach (var item in items) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>툴바 버튼에 묶는 명령.</summary>
public sealed class RelayCommand(Action<object?> execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute(parameter);
}

/// <summary>바꿀 이름이 이미 있어 이름 변경을 하지 않았을 때.</summary>
public sealed class RenameNameConflictException() : IOException(Localization.L.T("같은 이름의 항목이 이미 있습니다."));

/// <summary>일괄 작업의 한 단계. Active는 Item을 처리하기 직전, false는 처리한 직후.</summary>
public sealed record BatchOperationStep<T>(T Item, int Total, int Processed, int Succeeded, int Failed, bool Active);

public sealed record BatchOperationResult(int Total, int Processed, int Succeeded, int Failed, bool Stopped);
