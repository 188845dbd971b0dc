/*
 * Checks the level-selection screen reached from the result screen after one played level. It
 * reads each visible item's label, star count and lock panel, then taps a locked item and an open
 * one to see which loads the game.
 */
using System.Linq;
using UnityEngine;
using Water;
using Xunit;

public class LevelsTests : GameTest
{
    [Fact]
    public void ResultScreenLevelsListsStarsAndLocksRefusesALockedLevelAndPlaysAnOpenOne()
    {
        Boot();
        PlayLevel();
        Do("tap MainFlowView.ChooseLevels");
        Assert.True(Loaded("Levels"));
        Assert.False(Loaded("Game"));
        // Only active items are kept, so the rows checked are just the six shown.
        var items = PlayerLoop.All<LevelItem>().Where(l => l.gameObject.activeInHierarchy).ToArray();
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, items.Select(l => l.levelText.text));
        Assert.Equal(new[] { 3, 0, 0, 0, 0, 0 }, items.Select(l => l.stars.Count(s => s.activeSelf)));
        // With only level 1 played, the first two items are open and the rest show their lock
        // panel.
        Assert.Equal(new[] { false, false, true, true, true, true }, items.Select(l => l.panelLocked.activeSelf));

        // Item 3 shows its lock panel, so tapping it leaves the Levels scene loaded and Game
        // unloaded.
        Do("tap LevelItem[3].OnClick");
        Assert.True(Loaded("Levels"));
        Assert.False(Loaded("Game"));

        Do("tap LevelItem[2].OnClick");
        Assert.False(Loaded("Levels"));
        Assert.True(Loaded("Game"));
        Assert.Equal(2, GameController.Instance.CurrentLevel);
    }
}
