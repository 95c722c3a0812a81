/*
 * Checks the rules shared by running instances: a named file lock with a pid file, a one-shot stop
 * request file, instance state worked out from four flags, the memory budget check, and laying
 * windows out in a grid.
 */
namespace Dravitix.Tests;

public class ManagerRulesTests
{
    [Fact]
    public void LockIsHeldNamesItsHolderAndCarriesStopRequests()
    {
        var dataDir = TestHome.NewFolder();
        var path = FileLock.PathFor("dravitix-2", dataDir);
        Assert.False(FileLock.IsHeld(path));
        using (var held = FileLock.TryAcquire(path))
        {
            Assert.NotNull(held);
            Assert.True(FileLock.IsHeld(path));
            Assert.Equal(Environment.ProcessId, FileLock.Holder(path));
            // With TimeSpan.Zero the second attempt doesn't wait, and it returns null while the
            // lock is held.
            Assert.Null(FileLock.TryAcquire(path, TimeSpan.Zero));
        }
        Assert.False(FileLock.IsHeld(path));
        // Once the lock is released, no holder is reported.
        Assert.Null(FileLock.Holder(path));
        // A pid file that can't be written leaves the lock taken, and released once disposed.
        var unwritable = FileLock.PathFor("dravitix-3", dataDir);
        // A directory at the pid file's path makes the pid file impossible to write.
        Directory.CreateDirectory(FileLock.PidPath(unwritable));
        using (var held = FileLock.TryAcquire(unwritable))
            Assert.NotNull(held);
        // Disposal releases this lock too.
        Assert.False(FileLock.IsHeld(unwritable));

        Assert.False(FileLock.TakeStopRequest("dravitix-2", dataDir));
        File.WriteAllText(FileLock.StopRequestPath("dravitix-2", dataDir), "");
        // Taking a stop request deletes it, so each request is seen only once.
        Assert.True(FileLock.TakeStopRequest("dravitix-2", dataDir));
        Assert.False(FileLock.TakeStopRequest("dravitix-2", dataDir));
    }

    [Fact]
    public void StateComesFromWindowEngineBootAndStopRequest()
    {
        // A stop request gives Stopping whatever the other three flags say.
        Assert.Equal(InstanceState.Stopping, InstanceStates.Resolve(true, true, true, stopping: true));
        Assert.Equal(InstanceState.Stopped, InstanceStates.Resolve(false, false, false, false));
        // The first flag off with the other two on gives EngineOnly. With the first flag on,
        // turning on the next two in turn moves the state from Starting to Booting to Running.
        Assert.Equal(InstanceState.EngineOnly, InstanceStates.Resolve(false, true, true, false));
        Assert.Equal(InstanceState.Starting, InstanceStates.Resolve(true, false, false, false));
        Assert.Equal(InstanceState.Booting, InstanceStates.Resolve(true, true, false, false));
        Assert.Equal(InstanceState.Running, InstanceStates.Resolve(true, true, true, false));

        // Against 12288, 4096 next to 4096 stays within the budget, and one more MB is over it.
        Assert.False(ResourceBudget.IsOverCommitted([4096], [4096], 12288));
        Assert.True(ResourceBudget.IsOverCommitted([4096], [4097], 12288));
    }

    [Fact]
    public void GridCellsAndFittedWindows()
    {
        var area = new GridRect(0, 0, 1200, 800);
        // Five cells in 1200 × 800 come out at 400 × 400, three to a row, so the fifth starts at
        // (400, 400).
        var five = WindowGrid.Cells(5, area);
        Assert.Equal(new GridRect(0, 0, 400, 400), five[0]);
        Assert.Equal(new GridRect(400, 400, 400, 400), five[4]);
        // With one per row, each cell stretches across the full 1200 width.
        Assert.Equal(new GridRect(0, 400, 1200, 400), WindowGrid.Cells(2, area, perRow: 1)[1]);
        // With four per row, both cells sit in the top row.
        Assert.Equal(2, WindowGrid.Cells(2, area, perRow: 4).Count(c => c.Y == 0));
        // Zero windows give no cells. For Fit below, the room is 332 × 361. Scaling by 332/1280
        // turns 720 into 186.75, plus 39 of chrome is 226 high, centred (400 − 226)/2 = 87 down.
        Assert.Empty(WindowGrid.Cells(0, area));

        // 1280 × 720 in a 400 × 400 cell less 68 × 39 of chrome: the width decides.
        Assert.Equal(new GridRect(0, 87, 400, 226), WindowGrid.Fit(new GridRect(0, 0, 400, 400), 1280, 720, 68, 39));
    }
}
