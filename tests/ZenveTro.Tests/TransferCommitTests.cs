/*
 * Tests TransferCommit.Local, which moves a staging file onto its target. With overwrite off it
 * creates a missing target but throws for an existing one and leaves both files as they were. With
 * overwrite on it replaces the target and the stage file is gone.
 */
namespace ZenveTro.Tests;

public class TransferCommitTests
{
    [Fact]
    public void Local_moves_replaces_or_refuses()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string stage = Path.Combine(dir, "stage"), target = Path.Combine(dir, "a.txt");
            File.WriteAllText(stage, "one");
            TransferCommit.Local(stage, target, overwrite: false);
            Assert.Equal("one", File.ReadAllText(target));

            File.WriteAllText(stage, "two");
            Assert.Throws<IOException>(() => TransferCommit.Local(stage, target, overwrite: false));
            Assert.Equal(("one", true), (File.ReadAllText(target), File.Exists(stage)));

            TransferCommit.Local(stage, target, overwrite: true);
            Assert.Equal(("two", false), (File.ReadAllText(target), File.Exists(stage)));
        }
        finally { Directory.Delete(dir, true); }
    }
}
