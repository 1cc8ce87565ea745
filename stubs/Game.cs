// Stand-in for the game's own assembly: the save's state, combat settings, hives and ground bases,
// and the UI windows that the panel copies. The methods that Patches targets have the plainest
// bodies that give the game's unscaled value, and are not inlined, so Harmony can patch them.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class GameMain
{
    public static bool isRunning, isPaused;
    public static GameData data;

    /// <summary>Starts the loaded save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Begin() => isRunning = true;
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}

public static class VFInput
{
    /// <summary>True while a text field has the keyboard.</summary>
    public static bool inputing;
}

public class GameData
{
    public GameDesc gameDesc;
    public GameHistoryData history = new GameHistoryData();
    public SpaceSector spaceSector = new SpaceSector();
    public PlanetFactory[] factories;
    public long GetClusterSeedKey() => gameDesc.galaxySeed;
}

public class GameDesc
{
    public int galaxySeed;
    public bool isCombatMode;
}

public class GameHistoryData
{
    public CombatSettings combatSettings;
    public float minimalPropertyMultiplier, minimalDifficulty;

    /// <summary>The metadata multiplier that the current settings earn.</summary>
    public float currentPropertyMultiplier => combatSettings.difficulty;
}

public enum EAggressiveLevel { Dummy, Passive, Torpid, Normal, Sharp, Rampage }

public struct CombatSettings
{
    public float aggressiveness, initialLevel, initialGrowth;
    public float growthSpeedFactor, powerThreatFactor, battleThreatFactor, battleExpFactor;

    /// <summary>-1 Dummy, 0 Passive, 0.5 Torpid, 1 Normal, 2 Sharp, 3 Rampage.</summary>
    public EAggressiveLevel aggressiveLevel =>
        aggressiveness < -.5f ? EAggressiveLevel.Dummy : aggressiveness < .25f ? EAggressiveLevel.Passive :
        aggressiveness < .75f ? EAggressiveLevel.Torpid : aggressiveness < 1.5f ? EAggressiveLevel.Normal :
        aggressiveness < 2.5f ? EAggressiveLevel.Sharp : EAggressiveLevel.Rampage;

    /// <summary>1 at Normal with every factor at 1.</summary>
    public float difficulty => (aggressiveness + 1f) * (growthSpeedFactor + powerThreatFactor + battleThreatFactor + battleExpFactor) / 8f;
}

public class SpaceSector
{
    public EnemyDFHiveSystem[] dfHives;
    /// <summary>How often the hives were told of a new aggressiveness.</summary>
    public int aggressivenessChanges;

    public void OnDFAggressivenessChanged(EAggressiveLevel oldLevel, EAggressiveLevel newLevel) => aggressivenessChanges++;
}

public struct EvolveData
{
    public int threat, maxThreat;

    /// <summary>The threat that a hive or base of this level needs before it attacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int MaxThreatAt(int level) => 3000 * (level + 1);
}

public class EnemyFormation
{
    public int portCount, supply;

    /// <summary>Units made for free in one production step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float FreeUnitsPerStep() => 1f;
}

public class EnemyDFHiveSystem
{
    public EnemyDFHiveSystem nextSibling;
    public bool realized;
    public EvolveData evolve;
    public float lancerAssaultCountBase;
    public EnemyFormation[] forms = { new EnemyFormation { portCount = 72 }, new EnemyFormation { portCount = 24 } };
    public int landedRelays;

    /// <summary>Sets a new hive's space assault size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitAssault() => lancerAssaultCountBase = 5f;

    /// <summary>Grows the assault size after a space assault.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowAssault() => lancerAssaultCountBase += 2f;

    /// <summary>The chance to found a hive at another star; -1 never founds one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public double SpreadChance() => .0625;

    /// <summary>One step of sending relays down to planets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RelayLandingStep()
    {
        if (RelayLandingCheck()) landedRelays++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RelayLandingCheck() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float RelayDemand() => 1f;

    /// <summary>The most ground bases on one planet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PlanetRelayCap() => 3;

    /// <summary>Each formation's supply of units from its ports.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalcFormsSupply()
    {
        foreach (var form in forms) form.supply = form.portCount / 4;
    }
}

public class DFGBaseComponent
{
    public int id;
    public EvolveData evolve;
    public EnemyFormation[] forms = { new EnemyFormation { portCount = 40 } };

    /// <summary>The units a ground base sends in one assault.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AssaultUnitCount() => 6;
}

public class ObjectPool<T>
{
    public T[] buffer;
    public int cursor;
}

public class EnemyDFGroundSystem
{
    public ObjectPool<DFGBaseComponent> bases = new ObjectPool<DFGBaseComponent>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalcFormsSupply()
    {
        for (int i = 1; i < bases.cursor; i++)
            if (bases.buffer[i] != null && bases.buffer[i].id == i)
                foreach (var form in bases.buffer[i].forms) form.supply = form.portCount / 4;
    }
}

public class PlanetFactory
{
    public EnemyDFGroundSystem enemySystem = new EnemyDFGroundSystem();
}

public enum ETargetType { None, Player, Enemy }

public static class SkillSystem
{
    /// <summary>The damage that one hit deals.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int DamageDealt(int damage, ETargetType target, ETargetType caster) => damage;
}

public class Localizer : MonoBehaviour { }
public class UIPowerGeneratorWindow : MonoBehaviour { }
public class UIOptionWindow : MonoBehaviour
{
    public Slider audioVolumeComp;
}

public class UIButton : MonoBehaviour
{
    public class Transition
    {
        public Graphic target;
        public Color normalColor, mouseoverColor, pressedColor, disabledColor, highlightColorOverride;
        public bool alphaOnly = true;
        public float mouseoverSize = 1, pressedSize = 1, highlightSizeMultiplier = 1;
    }

    public struct TipSettings
    {
        public string tipTitle, tipText;
    }

    public TipSettings tips;
    public Transition[] transitions = new Transition[0];
    public bool highlighted;
}

public class UIGame : MonoBehaviour
{
    public bool active;
    public UIPowerGeneratorWindow generatorWindow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutAllFunctionWindow() => generatorWindow.gameObject.SetActive(false);
}

/// <summary>
/// Builds, on Awake, a root canvas of 1920 × 1080 holding the game UI with the power generator
/// window and the option window with its audio volume slider, with the children the panel copies.
/// </summary>
public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public UIOptionWindow optionWindow;

    static GameObject Add(Transform parent, string name, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    void Awake()
    {
        instance = this;
        var canvas = Add(transform, "Overlay Canvas", typeof(Canvas)).transform;
        ((RectTransform)canvas).sizeDelta = new Vector2(1920, 1080);
        var game = Add(canvas, "Game UI", typeof(UIGame));
        var full = (RectTransform)game.transform;
        full.anchorMin = Vector2.zero;
        full.anchorMax = Vector2.one;
        full.sizeDelta = Vector2.zero;
        uiGame = game.GetComponent<UIGame>();

        var window = Add(game.transform, "Power Generator Window", typeof(UIPowerGeneratorWindow), typeof(Localizer)).transform;
        uiGame.generatorWindow = window.GetComponent<UIPowerGeneratorWindow>();
        window.gameObject.SetActive(false);
        var panel = Add(window, "panel-bg", typeof(Image)).transform;
        var btnBox = Add(panel, "btn-box").transform;
        Add(btnBox, "menu-wnd-btn", typeof(Image), typeof(Button));
        Add(btnBox, "close-wnd-btn", typeof(Image), typeof(Button));
        Add(panel, "title-text", typeof(Text), typeof(Localizer));
        var button = Add(Add(window, "ray-receiver").transform, "switch-button-1", typeof(Image), typeof(Button), typeof(UIButton));
        var buttonText = Add(button.transform, "text", typeof(Text), typeof(Localizer)).GetComponent<Text>();
        button.GetComponent<UIButton>().transitions = new[]
        {
            new UIButton.Transition { target = button.GetComponent<Image>() }, new UIButton.Transition { target = buttonText }
        };
        var desc = Add(Add(window, "power-network-desc").transform, "desc-group").transform;
        Add(desc, "label-1", typeof(Text), typeof(Localizer));
        Add(desc, "value-1", typeof(Text));
        var thumb = Add(Add(Add(window, "boost-switch").transform, "thumb-rail").transform, "switch-thumb", typeof(Image));
        thumb.GetComponent<Image>().sprite = new Sprite { name = "thumb" };

        optionWindow = Add(canvas, "Option Window", typeof(UIOptionWindow)).GetComponent<UIOptionWindow>();
        optionWindow.gameObject.SetActive(false);
        var slider = Add(optionWindow.transform, "audio-volume", typeof(Slider), typeof(Localizer)).GetComponent<Slider>();
        optionWindow.audioVolumeComp = slider;
        Add(slider.transform, "col", typeof(Image));
        Add(Add(slider.transform, "Background", typeof(Image)).transform, "ticks", typeof(Image));
        slider.fillRect = (RectTransform)Add(Add(slider.transform, "fill area", typeof(Image)).transform, "fill", typeof(Image)).transform;
        slider.handleRect = (RectTransform)Add(Add(slider.transform, "handle area").transform, "handle", typeof(Image)).transform;
        Add(slider.handleRect, "value-text", typeof(Text), typeof(Localizer));
        Add(slider.transform, "reset-btn", typeof(Image), typeof(Button), typeof(UIButton));
        slider.targetGraphic = slider.handleRect.GetComponent<Image>();
        slider.maxValue = 100;
        slider.wholeNumbers = true;
        slider.value = 80;
    }
}
