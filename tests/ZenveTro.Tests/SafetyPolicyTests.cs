/*
 * Unit tests for three small policies: refusing exports from the remote trash folder and below,
 * recognising change alerts caused by the app's own file operations within a time window, and
 * starting a pointer drag only once movement passes a threshold under unchanged button, selection
 * and menu state.
 */
namespace ZenveTro.Tests;

public class SafetyPolicyTests
{
    [Theory]
    [InlineData("/.trash", true)]
    [InlineData(@"\.trash\a\b.txt", true)]
    [InlineData("//docs/../.trash/", true)]
    [InlineData("/../.trash/./x", true)]
    [InlineData("/.trashcan/x", false)]
    [InlineData("/docs/.trash", false)]
    [InlineData(" ", false)]
    public void Trash_export_is_blocked_for_the_trash_and_below(string path, bool blocked)
    {
        // Paths are normalised before comparing: backslashes, doubled slashes and . or .. segments
        // all resolve to /.trash. A name that only starts with .trash, or a .trash inside another
        // folder, is not blocked.
        Assert.Equal(blocked, RemoteTrashExportPolicy.IsBlocked(path, "/.trash/"));
    }

    [Fact]
    public void Own_operations_match_their_path_and_time_window()
    {
        var alerts = new OwnFileOperationAlerts();
        var now = DateTime.Now;
        // The folder operation is kept open past the using block. That way the test can show the
        // disposed file operation lapse while the folder operation still matches.
        var folder = alerts.Begin(@"\docs\up\", directory: true);
        using (alerts.Begin("/docs/f.txt", directory: false))
        {
            Assert.True(alerts.Matches("/docs/up", now));
            // Folder operations cover descendants in either slash style, and a time 4 s before now
            // still falls inside the window.
            Assert.True(alerts.Matches(@"\docs\up\a\b.txt", now.AddSeconds(-4)));
            Assert.True(alerts.Matches("/docs/f.txt/", now));
            Assert.False(alerts.Matches("/docs/f.txt/x", now));
            Assert.False(alerts.Matches("/docs/upload", now));
            // 10 s before Begin is outside the window, while an operation that is still running
            // matches any later time.
            Assert.False(alerts.Matches("/docs/up/a", now.AddSeconds(-10)));
            Assert.True(alerts.Matches("/docs/up/a", now.AddHours(1)));   // still running
        }
        Assert.False(alerts.Matches("/docs/f.txt", now.AddMinutes(1)));   // ended five seconds after Dispose
        Assert.True(alerts.Matches("/docs/up/a", now.AddMinutes(1)));
        folder.Dispose();
        // Once the folder operation is disposed too, a time a minute later no longer matches.
        Assert.False(alerts.Matches("/docs/up/a", now.AddMinutes(1)));
    }

    [Fact]
    public void Drag_starts_once_past_the_threshold()
    {
        var drag = new PointerDragSession();
        object list = new(), row = new();
        Assert.False(drag.TryStart(list, true, false, true, false, 50, 50, 4, 4));   // not armed
        drag.Arm(list, row, 10, 10);
        // A move of 4 px in each axis from (10,10) with thresholds of 4 does not start the drag; a
        // 5 px move in x does, so the threshold must be exceeded.
        Assert.False(drag.TryStart(list, true, false, true, false, 14, 6, 4, 4));
        Assert.True(drag.TryStart(list, true, false, true, false, 15, 10, 4, 4));
        Assert.False(drag.TryStart(list, true, false, true, false, 30, 30, 4, 4));   // consumed
    }

    [Theory]
    [InlineData(false, true, false, true, false)]
    [InlineData(true, false, false, true, false)]
    [InlineData(true, true, true, true, false)]
    [InlineData(true, true, false, false, false)]
    [InlineData(true, true, false, true, true)]
    public void Drag_is_dropped_by_any_change_of_state(bool sameList, bool leftDown, bool rightDown, bool selected, bool menuOpen)
    {
        var drag = new PointerDragSession();
        object list = new(), row = new();
        drag.Arm(list, row, 10, 10);
        // Each row changes one condition from the armed state: another list, left button up, right
        // button down, row not selected, or menu open. Any of them clears the armed item, so a
        // later valid move cannot start the drag.
        Assert.False(drag.TryStart(sameList ? list : new object(), leftDown, rightDown, selected, menuOpen, 10, 10, 4, 4));
        Assert.Null(drag.Item);
        Assert.False(drag.TryStart(list, true, false, true, false, 30, 30, 4, 4));
    }
}
