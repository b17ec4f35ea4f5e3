using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ZenveTro.Localization;

/// <summary>
/// 모든 창은 보이기 전에 여기를 지난다. 창의 글자와 나중에 바인딩·코드로 들어오는 글자를
/// 지금의 표시 언어로 바꾼다. 저장·비교되는 값(TransferItem.Status 등)은 한국어 키 그대로 두고
/// 화면에 보이는 글자만 바꾼다.
/// </summary>
public static class WindowPolicy
{
    private static bool _hooked;
    // 한 번도 영어를 쓰지 않았다면 한국어 글자를 바꿀 일이 없다.
    private static bool _used;
    private static readonly DependencyPropertyDescriptor TextDescriptor =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    private static readonly DependencyPropertyDescriptor ContentDescriptor =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

    public static T Prepare<T>(T window) where T : Window
    {
        if (!_hooked)
        {
            _hooked = true;
            // 템플릿으로 나중에 만들어지는 글자도 로드될 때 바꾸고, 값이 바뀔 때마다 다시 바꾼다.
            EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
            EventManager.RegisterClassHandler(typeof(ContentControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
            EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnUnloaded));
            EventManager.RegisterClassHandler(typeof(ContentControl), FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnUnloaded));
        }
        Apply(window);
        return window;
    }

    /// <summary>창과 그 안의 글자를 지금의 표시 언어로 다시 적용한다.</summary>
    public static void Apply(DependencyObject root)
    {
        _used |= L.IsEnglish;
        if (!_used) return;
        Translate(root);
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) Apply(child);
        if (root is ListView { View: GridView grid })
            foreach (var column in grid.Columns)
                if (column.Header is string header) column.Header = L.Display(header);
        if (root is FrameworkElement { ContextMenu: { } menu }) Apply(menu);
        if (root is FrameworkElement { ToolTip: string tip } tipped) tipped.ToolTip = L.Display(tip);
        if (root is FrameworkElement element)
            foreach (var resource in element.Resources.Values.OfType<DependencyObject>()) Apply(resource);
    }

    private static void Translate(DependencyObject node)
    {
        switch (node)
        {
            case Window window:
                window.Title = L.Display(window.Title);
                break;
            case TextBox:
                break;
            // 바인딩된 글자는 파일 이름·경로 같은 자료라 그대로 둔다. 키를 담는 것은 TransferItem의 세 속성뿐이다.
            case TextBlock text when BindingOperations.GetBinding(text, TextBlock.TextProperty) is not { } binding
                || binding.Path?.Path is nameof(TransferItem.Status) or nameof(TransferItem.Direction) or nameof(TransferItem.SpeedStr):
                Set(text, TextBlock.TextProperty, text.Text);
                break;
            case HeaderedItemsControl { Header: string header } headered when headered is not TreeViewItem:
                headered.Header = L.Display(header);
                break;
            case HeaderedContentControl { Header: string header } headered:
                headered.Header = L.Display(header);
                break;
            case ContentControl { Content: string content } control:
                Set(control, ContentControl.ContentProperty, content);
                break;
        }
    }

    // SetCurrentValue는 바인딩을 남겨 두므로 바인딩된 한국어 키가 다시 들어와도 또 바뀐다.
    private static void Set(DependencyObject target, DependencyProperty property, string text)
    {
        var shown = L.Display(text);
        if (shown != text) target.SetCurrentValue(property, shown);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_used || sender is TextBox || sender is not DependencyObject node) return;
        Translate(node);
        if (node is TextBlock) TextDescriptor.AddValueChanged(node, OnValueChanged);
        else if (node is ContentControl) ContentDescriptor.AddValueChanged(node, OnValueChanged);
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        TextDescriptor.RemoveValueChanged(sender, OnValueChanged);
        ContentDescriptor.RemoveValueChanged(sender, OnValueChanged);
    }

    private static void OnValueChanged(object? sender, EventArgs e)
    {
        if (sender is DependencyObject node) Translate(node);
    }
}
