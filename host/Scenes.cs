// The contents of the game's scenes and prefabs, which the Unity editor would hold: the components each root holds and
// the few links a scene would wire. Every other null public object field of the game's components gets a blank object
// (arrays: three), as a scene saved with empty references would once the serializer has filled them. Tests use it too.
using System;
using System.Linq;
using System.Reflection;
using Albeza;
using Five;
using Hcg.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Water;
using Water.Flows.Views;
using Water.Items;

/// <summary>
/// Scene and prefab builders are stored under the names that LoadScene and Resources.Load receive
/// in this code. Each builder creates the objects and wires the links, and Fill supplies blanks for
/// the rest.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// The game assembly separates the game's own types from Unity and host types. Blank only
    /// recurses into component fields, and only builds structs, for types from this assembly.
    /// </summary>
    static readonly Assembly game = typeof(AppController).Assembly;

    /// <summary>
    /// This must run before the first SceneManager.LoadScene, as Main calls it.
    /// </summary>
    public static void Register()
    {
        PlayerLoop.scenes["Main"] = MainScene;
        PlayerLoop.scenes["Game"] = Game;
        PlayerLoop.scenes["Shop"] = Shop;
        PlayerLoop.scenes["Gacha"] = Gacha;
        // Scenes with a single controller get one root named after the scene. GachaBall and
        // TutorialStars both reuse TutorialController.
        PlayerLoop.scenes["GachaBall"] = () => Add<TutorialController>("GachaBall");
        PlayerLoop.scenes["Subscription"] = () => Add<SubscriptionController>("Subscription");
        PlayerLoop.scenes["Cosmetic"] = Cosmetic;
        PlayerLoop.scenes["CosmeticPromo"] = () => Add<CosmeticPromoController>("CosmeticPromo");
        PlayerLoop.scenes["NotEnoughCoins"] = () => Add<NotEnoughCoinsController>("NotEnoughCoins");
        PlayerLoop.scenes["Settings"] = () => Add<SettingsController>("Settings");
        PlayerLoop.scenes["Levels"] = Levels;
        PlayerLoop.scenes["TutorialStars"] = () => Add<TutorialController>("TutorialStars");
        // Add fills only the first component, so the second controller on the same object is
        // filled separately.
        PlayerLoop.scenes["TutorialChallenges"] = () => Fill(Add<TutorialController>("TutorialChallenges").gameObject.AddComponent<TutorialChallengesController>());
        PlayerLoop.scenes["CompleteStars"] = () => Add<CompleteStarsController>("CompleteStars");
        PlayerLoop.scenes["PreviewAnswer"] = () => Add<PreviewAnswerController>("PreviewAnswer");

        PlayerLoop.prefabs["Views/main"] = MainView;
        PlayerLoop.prefabs["Items/Metadata"] = () => Add<Metadata>("Metadata").gameObject;
        PlayerLoop.prefabs["Items/Pipe"] = () => Body<Pipe>("Pipe").gameObject;
        PlayerLoop.prefabs["Items/Glass"] = () => Glass("Glass").gameObject;
        // FlipGlass sits on a complete Glass object and gets its own Fill for its extra fields.
        PlayerLoop.prefabs["Items/FlipGlass"] = () => Fill(Glass("FlipGlass").gameObject.AddComponent<FlipGlass>()).gameObject;
        PlayerLoop.prefabs["Items/Board"] = () => Sized<Board>("Board", false).gameObject;
        PlayerLoop.prefabs["Items/BoardStatic"] = () => Sized<BoardStatic>("BoardStatic", false).gameObject;
        PlayerLoop.prefabs["Items/DisabledZone1"] = () => Sized<DisabledZone1>("DisabledZone1", true).gameObject;
        PlayerLoop.prefabs["Items/ConveyorStatic"] = Conveyor;
        // Body gives no collider, so Falling adds a circle of radius 0.25 before the Rigidbody2D.
        PlayerLoop.prefabs["Items/Ball1"] = () => Falling(Body<Ball1>("Ball1")).gameObject;
        PlayerLoop.prefabs["Items/Ball2"] = () => Falling(Body<Ball2>("Ball2")).gameObject;
        PlayerLoop.prefabs["Items/BallStatic1"] = () => Round(Body<BallStatic1>("BallStatic1")).gameObject;
        PlayerLoop.prefabs["Items/BallStatic2"] = () => Round(Body<BallStatic2>("BallStatic2")).gameObject;
        PlayerLoop.prefabs["Items/BallStatic3"] = () => Round(Body<BallStatic3>("BallStatic3")).gameObject;
        // Solid runs first, so Falling finds the box collider and adds no circle.
        PlayerLoop.prefabs["Items/HotItem"] = () => Falling(Solid(Body<HotItem>("HotItem"))).gameObject;
        PlayerLoop.prefabs["Items/FreezeItem"] = Freeze;
        PlayerLoop.prefabs["Prefabs/drop"] = Drop;
        // The ice prefab is only a named sprite object; Show counts these by the name "ice".
        PlayerLoop.prefabs["Prefabs/ice"] = () => new GameObject("ice", typeof(SpriteRenderer));
        PlayerLoop.prefabs["Prefabs/hint"] = HintPath;
        PlayerLoop.prefabs["Prefabs/CosmeticWaterItem"] = WaterTile;
        PlayerLoop.prefabs["Prefabs/LevelItem"] = () => Add<LevelItem>("LevelItem").gameObject;
    }

    static void MainScene()
    {
        // These three components are added without Fill, so their null fields stay null.
        new GameObject("Framework").AddComponent<AlbezaController>();
        new GameObject("Tracker").AddComponent<Albeza.Tracker>();
        new GameObject("AudioManager").AddComponent<AudioManager>();
        Add<AppController>("AppController");
        Add<CurrencyEffectController>("CurrencyEffectController");
        var home = new GameObject("MainController");
        // The RectTransform is added before the controller, so the transform is a RectTransform
        // and the cast below holds.
        home.AddComponent<RectTransform>();
        var main = home.AddComponent<MainController>();
        // panelHome is set before Fill, so Fill leaves it alone instead of making a blank child.
        main.panelHome = (RectTransform)home.transform;
        // Fill creates backgroundCanvas as a child of MainController; SetParent(null) moves it to
        // the scene root.
        Fill(main).backgroundCanvas.transform.SetParent(null);
        var coins = Add<PanelCoins>("PanelCoins");
        // These positions are the points a pointer tap without an argument uses for the panels.
        coins.transform.position = new Vector3(900, 1850);
        // Renaming the texts makes Show print them as "coins" and "hints".
        coins.text.name = "coins";
        var hints = Add<PanelHints>("PanelHints");
        hints.transform.position = new Vector3(700, 1850);
        hints.text.name = "hints";
        new GameObject("ButtonRemoveAds").AddComponent<ButtonRemoveAds>();
        Add<PanelFade>("PanelFade");
    }

    static void Game()
    {
        var camera = new GameObject("Camera", typeof(Camera));
        // The MainCamera tag lets Camera.main find this camera.
        camera.tag = "MainCamera";
        Fill(camera.AddComponent<ThumbnailCapturer>());
        Add<WaterCamera>("WaterCamera");
        var spawner = new GameObject("Spawner").AddComponent<Spawner>();
        // Loading through Resources runs the drop and ice prefab builders registered above.
        spawner.prefabs = new[] { Resources.Load<GameObject>("Prefabs/drop"), Resources.Load<GameObject>("Prefabs/ice") };
        new GameObject("LevelController").AddComponent<LevelController>();
        var draw = new GameObject("DrawController").AddComponent<DrawController>();
        // The hint prefab is loaded by its Hint component.
        draw.hintPrefab = Resources.Load<Hint>("Prefabs/hint");
        new GameObject("GameController").AddComponent<GameController>();
    }

    static GameObject MainView()
    {
        // Add fills every empty field with a blank child directly under the view. The Nest calls
        // below re-parent those children into a hierarchy, so hiding a panel also hides what it
        // holds.
        var view = Add<MainFlowView>("main");
        view.tutorialGacha.gameObject.AddComponent<Image>();
        var icon = view.buttonHint.gameObject.AddComponent<HintSkipIcon>();
        // The icon shares buttonHint's own Image before Fill, so Fill does not create a separate
        // one.
        icon.image = view.buttonHint.image;
        Fill(icon);
        var label = new GameObject("buttonHintLabel").AddComponent<HintSkipText>();
        label.text = label.GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(view.buttonHint.transform, false);
        Nest(view.panelGame, view.ink, view.inkText, view.buttonHint, view.panelTimer, view.tutorialHandHint);
        Nest(view.panelGame, view.inkStars);
        Nest(view.buttonHint, view.buttonHintInventory, view.buttonHintBuy, view.buttonHintFree, view.buttonHintVideo, view.buttonHintPriceText, view.hintQuantityText);
        Nest(view.panelTimer, view.panelTimerText);
        Nest(view.panelGame, view.panelHintAndSkip);
        Nest(view.panelHintAndSkip, view.panelHintButtonHint, view.panelHintPrice, view.panelHintQuantity);
        Nest(view.panelHintPrice, view.panelHintPriceText);
        Nest(view.panelHintQuantity, view.panelHintQuantityText);
        Nest(view.panelResult, view.resultLevelText, view.starsText, view.ribbonCompleted, view.buttonNextLevel, view.panelCrossPromo, view.panelButtons,
            view.buttonGacha, view.buttonGachaBall, view.buttonFreeWater, view.buttonFreeGlass, view.buttonFreePencil, view.buttonRateUs);
        Nest(view.panelResult, view.stars);
        Nest(view.panelResult, view.starEffects.Select(o => o.transform).ToArray());
        Nest(view.panelResult, view.confetti.Select(o => o.transform).ToArray());
        Nest(view.panelResult, view.animatedTransforms);
        Nest(view.panelButtons, view.panelButtonsGrid);
        Nest(view.buttonFreeWater, view.buttonFreeWaterImage, view.buttonFreeWaterPriceText);
        Nest(view.buttonFreeGlass, view.buttonFreeGlassImage, view.buttonFreeGlassFace, view.buttonFreeGlassPriceText);
        Nest(view.buttonFreePencil, view.buttonFreePencilImage, view.buttonFreePencilPriceText);
        // Effects and the optional result buttons start inactive, so they stay out of Show's lists
        // until game code activates them.
        foreach (var effect in view.starEffects.Concat(view.confetti)) effect.SetActive(false);
        foreach (var button in new[] { view.buttonGacha, view.buttonGachaBall, view.buttonFreeWater, view.buttonFreeGlass, view.buttonFreePencil, view.buttonRateUs })
            button.gameObject.SetActive(false);
        return view.gameObject;
    }

    static void Shop()
    {
        var shop = Add<ShopController>("Shop");
        // The tab listener is connected here.
        shop.tabGroup.onTabChanged.AddListener(shop.OnTabChanged);
        var pages = shop.tabGroup.pages;
        // The third page sits directly under the shop and starts hidden; the first two sit under
        // panelCoins.
        Nest(shop, shop.panelCoins, pages[2].page);
        Nest(shop.panelCoins, pages[0].page, pages[1].page);
        pages[2].page.gameObject.SetActive(false);
        Nest(pages[0].page, shop.buttonBundle1, shop.buttonBundleStarter, shop.buttonBundleSuper, shop.buttonBundleSnow);
        Nest(pages[1].page, shop.buttonWatchVideo);
        // Each watch-video button receives the reward text at the same index, so the two arrays
        // must be at least equally long.
        for (int i = 0; i < shop.buttonWatchVideo.Length; i++) Nest(shop.buttonWatchVideo[i], shop.watchVideoRewardText[i]);
        // Four coin products, "coins.1" to "coins.4", are placed on the second page and keep their
        // value text.
        for (int i = 1; i <= 4; i++) Product(pages[1].page.gameObject, "coins." + i, true);
        Product(shop.buttonBundle1.gameObject, "bundle.1", false);
        Product(shop.buttonBundleStarter.gameObject, AppController.IAPBundleStarter, false);
        Product(shop.buttonBundleSuper.gameObject, AppController.IAPBundleSuper, false);
        Product(shop.buttonBundleSnow.gameObject, AppController.IAPBundleSnow, false);
        Nest(pages[2].page, shop.perkRewardCoinsText, shop.perkRewardHintsText, shop.perkBonusCoinsText, shop.vipWeekly, shop.vipMonthly, shop.vipYearly, shop.panelTrial, shop.panelAgreementiOS);
        Nest(shop.panelTrial, shop.trialText);
        var agreement = new GameObject("agreementText").AddComponent<TextMeshProLink>().GetComponent<TextMeshProUGUI>();
        agreement.transform.SetParent(shop.panelAgreementiOS, false);
        agreement.text = "<link=\"https://publisher.example/terms/\">Terms</link> & <link=\"https://publisher.example/privacy/\">Privacy</link>";
    }

    static void Product(GameObject parent, string shortId, bool showValue)
    {
        // Each product is a child object named by its short id, while the component's id holds the
        // value returned by AppController.IapId.
        var item = new GameObject(shortId).AddComponent<IAPItem>();
        item.transform.SetParent(parent.transform, false);
        item.id = AppController.IapId(shortId);
        Fill(item);
        // valueText is cleared after Fill, since clearing it earlier would let Fill recreate it.
        if (!showValue) item.valueText = null;
    }

    static void Gacha()
    {
        var gacha = Add<GachaController>("Gacha");
        // The wheel component goes on the existing wheel object and reuses its Image. Its two
        // sprites are blank and named by prize type.
        var wheel = gacha.wheel.gameObject.AddComponent<GachaWheelAlternative>();
        wheel.image = wheel.GetComponent<Image>();
        wheel.wheels = new[] { new Sprite { name = "wheel-prize-type-0" }, new Sprite { name = "wheel-prize-type-1" } };
    }

    static void Cosmetic()
    {
        var cosmetic = new GameObject("Cosmetic").AddComponent<CosmeticController>();
        // The prefab is assigned before Fill, so Fill does not replace it with a blank child.
        cosmetic.itemPrefab = Resources.Load<CosmeticWaterItem>("Prefabs/CosmeticWaterItem");
        Fill(cosmetic);
    }

    static void Levels()
    {
        var levels = new GameObject("Levels").AddComponent<LevelsController>();
        // As with Cosmetic, the prefab is set before Fill so it survives.
        levels.itemPrefab = Resources.Load<LevelItem>("Prefabs/LevelItem");
        Fill(levels);
        var back = new GameObject("buttonBack", typeof(Button)).GetComponent<Button>();
        back.transform.SetParent(levels.transform, false);
        // Back is reached through a real Button named "buttonBack", which Show lists among the
        // buttons.
        back.onClick.AddListener(levels.Back);
    }

    static GameObject WaterTile()
    {
        var tile = Add<CosmeticWaterItem>("CosmeticWaterItem");
        // The timer panel starts hidden, and its text is nested inside it.
        tile.panelTimer.SetActive(false);
        Nest(tile.panelTimer.transform, tile.panelTimerText);
        return tile.gameObject;
    }

    // Items

    static T Body<T>(string name) where T : Component
    {
        // The SpriteRenderer exists before T is added, so T finds it on the object.
        var item = new GameObject(name, typeof(SpriteRenderer)).AddComponent<T>();
        return Fill(item);
    }

    static T Solid<T>(T item) where T : Component
    {
        item.gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.5f);
        return item;
    }

    static T Round<T>(T item) where T : Component
    {
        item.gameObject.AddComponent<CircleCollider2D>().radius = 0.25f;
        return item;
    }

    static T Falling<T>(T item) where T : Component
    {
        // A circle is added only when the item has no collider yet.
        if (item.GetComponent<Collider2D>() == null) Round(item);
        item.gameObject.AddComponent<Rigidbody2D>();
        return item;
    }

    static Glass Glass(string name)
    {
        var go = new GameObject(name, typeof(SpriteRenderer), typeof(BoxCollider2D));
        // The glass gets a 1.2 by 1.5 box collider, and its spriteRenderer is set before Fill.
        go.GetComponent<BoxCollider2D>().size = new Vector2(1.2f, 1.5f);
        var glass = go.AddComponent<Glass>();
        glass.spriteRenderer = go.GetComponent<SpriteRenderer>();
        return Fill(glass);
    }

    /// <summary>An item whose sprite and collider, on its own object, take the size in its data.</summary>
    static T Sized<T>(string name, bool trigger) where T : Component
    {
        var go = new GameObject(name, typeof(SpriteRenderer), typeof(BoxCollider2D));
        // trigger makes the collider a trigger, as used for DisabledZone1.
        go.GetComponent<BoxCollider2D>().isTrigger = trigger;
        var item = go.AddComponent<T>();
        // The fields are set by name because T is generic. T must have public fields
        // spriteRenderer and boxCollider; otherwise GetField returns null and the call throws.
        Wire(item, "spriteRenderer", go.GetComponent<SpriteRenderer>());
        Wire(item, "boxCollider", go.GetComponent<BoxCollider2D>());
        return Fill(item);
    }

    static GameObject Conveyor()
    {
        var conveyor = Sized<ConveyorStatic>("ConveyorStatic", false);
        conveyor.effector = conveyor.gameObject.AddComponent<SurfaceEffector2D>();
        return conveyor.gameObject;
    }

    static GameObject Freeze()
    {
        var freeze = Sized<FreezeItem>("FreezeItem", false);
        var ice = freeze.gameObject.AddComponent<Ice>();
        // Ice reuses the renderer that Sized wired into FreezeItem, and gets its own AudioSource.
        ice.spriteRenderer = freeze.spriteRenderer;
        ice.audioSource = freeze.gameObject.AddComponent<AudioSource>();
        Fill(ice);
        return freeze.gameObject;
    }

    static GameObject Drop()
    {
        // The drop carries no game component, so nothing is filled. Its tag is "Drop", and its
        // scale is a fifth of the other items'.
        var drop = new GameObject("drop", typeof(SpriteRenderer), typeof(CircleCollider2D), typeof(Rigidbody2D));
        drop.tag = "Drop";
        drop.transform.localScale = new Vector3(0.2f, 0.2f, 1f);
        return drop;
    }

    static GameObject HintPath()
    {
        var go = new GameObject("hint", typeof(LineRenderer), typeof(BoxCollider2D));
        // The hint's collider is a trigger, and both references are wired without Fill.
        go.GetComponent<BoxCollider2D>().isTrigger = true;
        var hint = go.AddComponent<Hint>();
        hint.lineRenderer = go.GetComponent<LineRenderer>();
        hint.boxCollider = go.GetComponent<BoxCollider2D>();
        return go;
    }

    // Helpers

    static T Add<T>(string name) where T : Component
    {
        return Fill(new GameObject(name).AddComponent<T>());
    }

    static void Nest(Component parent, params Component[] children)
    {
        // Passing false keeps each child's local position instead of its world position.
        foreach (var child in children) child.transform.SetParent(parent.transform, false);
    }

    static void Wire(Component target, string field, object value)
    {
        target.GetType().GetField(field).SetValue(target, value);
    }

    /// <summary>Gives each null public field of a game component a blank object, under the component's object.</summary>
    public static T Fill<T>(T target) where T : Component
    {
        FillFields(target, target.transform);
        return target;
    }

    /// <summary>
    /// Only public instance fields are considered.
    /// </summary>
    static void FillFields(object target, Transform owner)
    {
        foreach (var field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            var value = field.GetValue(target);
            // Unity objects compare with their own equality, so a destroyed reference counts as
            // empty and is replaced. Value-type fields are boxed and never null, so they are
            // always skipped here.
            if (value is UnityEngine.Object o ? o != null : value != null) continue;
            var blank = Blank(field.FieldType, field.Name, owner);
            // Blank returns null for types it cannot build, and such fields are left as they were.
            if (blank != null) field.SetValue(target, blank);
        }
    }

    static object Blank(Type type, string name, Transform owner)
    {
        // A string becomes an empty string, and a UnityEvent becomes a new event with no
        // listeners.
        if (type == typeof(string)) return string.Empty;
        if (typeof(UnityEventBase).IsAssignableFrom(type)) return Activator.CreateInstance(type);
        if (type.IsArray)
        {
            var element = type.GetElementType();
            var array = Array.CreateInstance(element, 3);
            // Arrays always get three elements named name plus index, e.g. "stars0", "stars1",
            // "stars2". A value-type element with no blank gets its default value.
            for (int i = 0; i < 3; i++) array.SetValue(Blank(element, name + i, owner) ?? (element.IsValueType ? Activator.CreateInstance(element) : null), i);
            return array;
        }
        if (type == typeof(GameObject))
        {
            var go = new GameObject(name);
            go.transform.SetParent(owner, false);
            return go;
        }
        if (typeof(Component).IsAssignableFrom(type))
        {
            var go = new GameObject(name);
            go.transform.SetParent(owner, false);
            var component = go.AddComponent(type);
            // A blank component becomes a child of owner. Only a game component has its own fields
            // filled, under its new object.
            if (type.Assembly == game) FillFields(component, go.transform);
            return component;
        }
        if (typeof(UnityEngine.Object).IsAssignableFrom(type))
        {
            // Other Unity objects such as sprites or materials are created unparented and take the
            // field's name.
            var asset = (UnityEngine.Object)Activator.CreateInstance(type);
            asset.name = name;
            return asset;
        }
        // A serializable game struct is filled field by field under the same owner. It can only
        // arise as an array element, since struct fields are skipped above.
        if (type.Assembly == game && type.IsValueType && !type.IsEnum && type.IsDefined(typeof(SerializableAttribute)))
        {
            var boxed = Activator.CreateInstance(type);
            FillFields(boxed, owner);
            return boxed;
        }
        return null;
    }
}
