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

/// <summary>바꿀 이름이 이미 있어 이름 변경을 하지 않았을 때. IOException이 아니어야 FTP 재연결 재시도로 오인되지 않는다.</summary>
public sealed class RenameNameConflictException() : Exception(Localization.L.T("같은 이름의 항목이 이미 있습니다."));

/// <summary>일괄 작업의 한 단계. Active는 Item을 처리하기 직전, false는 처리한 직후.</summary>
public sealed record BatchOperationStep<T>(T Item, int Total, int Processed, int Succeeded, int Failed, bool Active);

public sealed record BatchOperationResult(int Total, int Processed, int Succeeded, int Failed, bool Stopped);

/// <summary>항목을 하나씩 처리하는 일괄 작업(휴지통 복원/삭제). 실패는 세고 다음 항목으로 넘어간다.</summary>
internal static class BatchOperation
{
    /// <summary>항목마다 처리 직전(Active)과 직후에 report를 부르고, 항목 사이마다 stopRequested를 본다.</summary>
    public static async Task<BatchOperationResult> RunAsync<T>(IReadOnlyList<T> items, Func<T, Task> operation,
        Action<BatchOperationStep<T>> report, Func<bool> stopRequested, Action<T, Exception> failed)
    {
        int processed = 0, succeeded = 0, failures = 0;
        foreach (var item in items)
        {
            if (stopRequested()) return new(items.Count, processed, succeeded, failures, true);
            report(new(item, items.Count, processed, succeeded, failures, true));
            try
            {
                await operation(item);
                succeeded++;
            }
            catch (Exception ex)
            {
                failures++;
                failed(item, ex);
            }
            processed++;
            report(new(item, items.Count, processed, succeeded, failures, false));
        }
        return new(items.Count, processed, succeeded, failures, false);
    }
}
