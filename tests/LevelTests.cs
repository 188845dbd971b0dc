/*
 * Plays real levels through the harness and checks the physics and scoring around them: drawing
 * along the hint, running out of ink, losing by time-out, retry and home, star records and level
 * unlocking, level name postfixes, item sizes read from level data, ice, disabled zones, the hint
 * box and flip-glass events. Strokes are given either as draw steps with coordinate pairs or as
 * world points through DrawAlong. Vector2Comparer at the end lets vector assertions allow for
 * float error.
 */
using System.IO;
using System.Linq;
using Five;
using UnityEngine;
using Water;
using Water.Flows.Views;
using Water.Items;
using Xunit;

public class LevelTests : GameTest
{
    [Fact]
    public void LineAlongTheHintFillsTheGlassWinsThreeStarsSavesTheThumbnailAndNextLevelLoadsLevelTwo()
    {
        Boot();
        PlayLevel();

        var view = Find<MainFlowView>();
        Assert.True(view.panelResult.gameObject.activeSelf);
        // The default PlayLevel wins level 1 with three stars, stores them under legacy_level_1
        // and makes level 2 current.
        Assert.Equal(3, view.stars.Count(s => s.alpha == 1f));
        Assert.Equal("3/18", view.starsText.text);
        Assert.Equal(3, SecurePrefs.GetInt("legacy_level_1"));
        Assert.Equal(2, AppController.Instance.CurrentLevel);
        // LoadImage resizes the texture to the decoded image, so the 4x4 size is replaced, and the
        // saved thumbnail must be 512 pixels wide.
        var thumbnail = new Texture2D(4, 4, TextureFormat.ARGB32, false);
        Assert.True(thumbnail.LoadImage(File.ReadAllBytes(Path.Combine(data, "thumbs_1.png"))));
        Assert.Equal(512, thumbnail.width);
        Assert.Contains("[FB] fb_mobile_level_achieved fb_level=1", Log);

        Do("tap MainFlowView.NextLevel", "wait 1");
        Assert.Equal(2, GameController.Instance.CurrentLevel);
        Assert.False(GameController.Instance.IsCompleted);
    }

    [Fact]
    public void LineLongerThanTheInkStopsAtItsEndAndGivesOneStar()
    {
        Boot();
        // PlayLevel(4) draws more than the ink allows: the line stops once 6 units of ink are
        // used, and the level scores one star.
        PlayLevel(4);

        Assert.Equal(1, SecurePrefs.GetInt("legacy_level_1"));
        Assert.Equal(6f, DrawController.Instance.InkUsed, 3);
    }

    [Fact]
    public void LineLeadingTheWaterAwayLosesByTheTimeOutAndTheLevelRestartsInAFreshScene()
    {
        Boot();
        Do("tap MainController.Play", "wait 1");
        var first = GameController.Instance;

        // The stroke leads the water away from the glass. At 4.5 seconds no drop has arrived and
        // no failure is logged yet.
        Do(DrawAlong(new Vector2(-0.8f, 1.2f), new Vector2(-2.6f, 0.6f)), "wait 4.5");
        Assert.Equal(0, Find<Glass>().Drops);
        Assert.DoesNotContain("player.failLevel", Log);

        // One second later the time-out fails the level and reloads it: the old GameController is
        // destroyed, level 1 is current again and nothing is simulating.
        Do("wait 1");
        Assert.Contains("player.failLevel", Log);
        Assert.True(first == null);
        Assert.Equal(1, GameController.Instance.CurrentLevel);
        Assert.False(LevelController.Instance.IsSimulated);
    }

    [Fact]
    public void EscapeGoesHomeAndRetryReloadsTheLevel()
    {
        Boot();
        Do("tap MainController.Play", "wait 1");
        var first = GameController.Instance;
        // Retry must reload the scene rather than reset it, so the old GameController reads as
        // null.
        Do("tap MainFlowView.Retry", "wait 1");
        Assert.True(first == null);
        Assert.True(Loaded("Game"));
        Assert.Contains("player.retryLevel", Log);

        // Escape from a level goes home and counts one home push.
        Do("key Escape", "wait 1");
        Assert.False(Loaded("Game"));
        Assert.True(MainController.Instance.panelHome.gameObject.activeSelf);
        Assert.Equal(1, SecurePrefs.GetLong(AppController.TkHomePush));
    }

    [Fact]
    public void CompleteLevelStoresOnlyImprovementsAndLogsUnlockWhileUnstarred()
    {
        Boot();
        var app = AppController.Instance;

        // Stars are given as 0, 2, 1, 3, so the stored best goes 0, 2, 2, 3. Only the first two
        // calls find the level still unstarred and log unlockLevel.4, and three calls log
        // successLevel.
        app.CompleteLevel(4, 0, 10f);
        app.CompleteLevel(4, 2, 10f);
        app.CompleteLevel(4, 1, 10f);
        app.CompleteLevel(4, 3, 10f);

        Assert.Equal(3, app.GetLevelStars(4));
        Assert.Equal(3, app.CurrentStars);
        Assert.Equal(2, Log.Split('\n').Count(l => l.Contains("[Tracker] unlockLevel.4 ")));
        Assert.Equal(3, Log.Split('\n').Count(l => l.Contains("[Tracker] player.successLevel")));
    }

    [Fact]
    public void LevelsUnlockUpToOnePastTheHighestStarredAndChaptersByTotalStars()
    {
        Boot();
        var app = AppController.Instance;
        Assert.True(app.IsLevelUnlocked(1));
        Assert.False(app.IsLevelUnlocked(2));

        // Starring levels 1 and 3 opens level 4, one past the highest starred level, but not 5,
        // and 11 stays shut behind the chapter rule.
        app.CompleteLevel(1, 3, 1f);
        app.CompleteLevel(3, 3, 1f);
        Assert.True(app.IsLevelUnlocked(4));
        Assert.False(app.IsLevelUnlocked(5));
        Assert.False(app.IsLevelUnlocked(11));

        // Levels 1 and 3 to 10 with three stars each make 9 x 3 = 27 stars, which opens 11, while
        // 12 and 21 stay shut.
        for (int level = 4; level <= 10; level++) app.CompleteLevel(level, 3, 1f);
        Assert.Equal(27, app.CurrentStars);
        Assert.True(app.IsLevelUnlocked(11));
        Assert.False(app.IsLevelUnlocked(12));
        Assert.False(app.IsLevelUnlocked(21));
    }

    [Fact]
    public void LevelPostfixFallsBackToThePlainLevel()
    {
        // With postfix _b, level 1 loads its _b variant, and level 2, which has none, loads the
        // plain level.
        Boot(remoteVars: RemoteVars(("game/level_postfix", "_b")));
        var app = AppController.Instance;

        Assert.Equal("level_1_b", app.LoadLevel("main", 1).name);
        Assert.Equal("level_2", app.LoadLevel("main", 2).name);
    }

    [Fact]
    public void ItemsTakeTheirSizesFromTheirData()
    {
        Boot();
        AppController.Instance.ChooseLevel(3);
        Do("tap MainController.Play", "wait 1");

        var conveyor = Find<ConveyorStatic>();
        // Sizes come from the level data: belt length 2.2, collider height 0.4 minus 0.165, and
        // effector speed 1.5.
        Assert.Equal(2.2f, conveyor.spriteRenderer.size.x, 3);
        Assert.Equal(0.4f - 0.165f, conveyor.boxCollider.size.y, 3);
        Assert.Equal(1.5f, conveyor.effector.speed, 3);
        Do(DrawAlong(LevelController.Instance.Metadata.data.hint), "wait 1.5");
        // Once water flows, the belt texture scrolls and some active drop moves along x at the
        // effector's speed of 1.5.
        Assert.True(conveyor.beltMeshRenderer.material.mainTextureOffset.x > 0f);
        Assert.Contains(PlayerLoop.All<Rigidbody2D>(), drop => drop.gameObject.activeInHierarchy && Mathf.Abs(drop.velocity.x - 1.5f) < 1e-3f);

        Do("tap MainFlowView.Home", "wait 1");
        AppController.Instance.ChooseLevel(2);
        Do("tap MainController.Play", "wait 1");
        var board = Find<Board>();
        Assert.Equal(new Vector2(2.4f, 0.25f), (Vector2)board.boxCollider.size, new Vector2Comparer());
    }

    [Fact]
    public void IceOfLevelFiveFreezesTheDropsThatFallOnIt()
    {
        Boot();
        AppController.Instance.ChooseLevel(5);
        Do("tap MainController.Play", "wait 1", "draw 300,1000 400,1000", "wait 3");

        // Ten drops froze into ice pieces under the shared container. The first piece sits at -1.2
        // + 0.15 + 0.1 = -0.95, and no drop reaches the glass.
        Assert.Equal(10, FreezeItem.IceContainer.childCount);
        var ice = FreezeItem.IceContainer.GetChild(0);
        Assert.Equal("ice", ice.name);
        Assert.Equal(-1.2f + 0.15f + 0.1f, ice.position.y, 3);
        Assert.Equal(0, LevelController.Instance.GetComponentsInChildren<Glass>()[0].Drops);
        Assert.Contains("[Sound] audioClips", Log);
    }

    [Fact]
    public void LineDrawnIntoTheDisabledZoneIsCutAtItsEdge()
    {
        Boot();
        AppController.Instance.ChooseLevel(4);
        Do("tap MainController.Play", "wait 1");
        // The stroke from (-2.2, 2) toward (1, 0.5) runs into the disabled zone. The line keeps
        // two points, the last one cut to x of about -0.2, outside the zone's collider, and the
        // level still starts simulating.
        Do(DrawAlong(new Vector2(-2.2f, 2f), new Vector2(1f, 0.5f)));

        var line = DrawController.Instance.GetComponentInChildren<EdgeCollider2D>().points;
        Assert.Equal(2, line.Length);
        Assert.Equal(-0.2f, line[1].x, 1);
        Assert.False(Find<DisabledZone1>().boxCollider.OverlapPoint(line[1]));
        Assert.True(LevelController.Instance.IsSimulated);
    }

    [Fact]
    public void HintBoxHoldsThePathAlone()
    {
        Boot();
        Do("tap MainController.Play", "wait 1", "tap MainFlowView.ShowHint");

        // Level 1's hint is a two-point path, and its box is offset to (-1.4, 0.9) with a size of
        // (1.9, 0.7).
        var hint = Find<Hint>();
        Assert.Equal(2, hint.lineRenderer.positionCount);
        Assert.Equal(new Vector2(-1.4f, 0.9f), hint.boxCollider.offset, new Vector2Comparer());
        Assert.Equal(new Vector2(1.9f, 0.7f), hint.boxCollider.size, new Vector2Comparer());

        // A single point gives a box of 0.1 x 0.1.
        hint.SetData(new[] { new Vector2(0f, 0f) });
        Assert.Equal(new Vector2(0.1f, 0.1f), hint.boxCollider.size, new Vector2Comparer());
    }

    [Fact]
    public void FlipGlassRaisesItsEventsWhenAHotItemLandsOnIt()
    {
        Boot();
        Do("tap MainController.Play", "wait 1");
        // Adds a FlipGlass at (2, -3), whose data is an escaped JSON string, and a HotItem at (2,
        // 0) above it.
        LevelController.Instance.Deserialize("{\"items\": [" +
            "{\"type\": \"FlipGlass\", \"position\": {\"x\": 2, \"y\": -3}, \"data\": \"{\\\"water\\\":1}\"}," +
            "{\"type\": \"HotItem\", \"position\": {\"x\": 2, \"y\": 0}, \"data\": \"\"}]}");
        var glass = Find<FlipGlass>();
        int collided = 0, stuck = 0;
        glass.onCollided.AddListener(() => collided++);
        glass.onStick.AddListener(() => stuck++);

        // Within 1.5 seconds the item hits the glass once, while onStick keeps firing as it rests
        // there, more than ten times.
        Do("wait 1.5");

        Assert.Equal(1, collided);
        Assert.True(stuck > 10);
    }
}

/// <summary>
/// Treats two vectors as equal when each component differs by less than 1e-3.
/// </summary>
class Vector2Comparer : System.Collections.Generic.IEqualityComparer<Vector2>
{
    public bool Equals(Vector2 a, Vector2 b) => Mathf.Abs(a.x - b.x) < 1e-3f && Mathf.Abs(a.y - b.y) < 1e-3f;
    /// <summary>
    /// Every vector hashes to 0, so any hashed lookup falls back on Equals and its tolerance.
    /// </summary>
    public int GetHashCode(Vector2 v) => 0;
}
