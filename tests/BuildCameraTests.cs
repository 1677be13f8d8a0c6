/*
 * xUnit tests that drive the example host one line per frame and check what the plug-in does
 * through the text each frame returns and what reaches the console. Each test gets a new world
 * from a new Host, but the plug-in, its settings and the static Input state carry over between
 * tests. That is why parallel runs are off and why changed settings are put back. A key counts as
 * pressed only on the frame it first appears, so tests add empty frames between repeated presses.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test lays a new world in the example host (the plug-in stays loaded for the whole run, as
/// under the loader) and reads what the frames print and what the HUD shows.
/// </summary>
public class BuildCameraTests : IDisposable
{
    /// <summary>
    /// Built before the constructor body runs, so output printed while the first Host loads the
    /// plug-in goes to the old console, not to hud.
    /// </summary>
    private readonly Host host = new Host();
    private readonly StringWriter hud = new StringWriter();

    public BuildCameraTests()
    {
        // Sends everything the stubs print, HUD messages included, into hud, where tests search
        // for it.
        System.Console.SetOut(hud);
    }

    /// <summary>Puts the tool away, which ends any flight and releases every key.</summary>
    public void Dispose()
    {
        // The frame holds no keys, so a B on the next test's first frame is a fresh key-down even
        // though Input is static.
        host.Frame("equip=none");
    }

    /// <summary>Runs the frames with one setting changed, then puts it back.</summary>
    private static void WithSetting<T>(string name, T value, Action frames)
    {
        // The plug-in's static ConfigEntry field, found by name; the finally restores it even when
        // an assertion throws, because the plug-in outlives this test.
        ConfigEntry<T> setting = Host.PluginField<ConfigEntry<T>>(name);
        T before = setting.Value;
        setting.Value = value;
        try
        {
            frames();
        }
        finally
        {
            setting.Value = before;
        }
    }

    [Fact]
    public void StartBindsTheNineSettingsAndAppliesThePatches()
    {
        // Relative to the working directory, where ConfigFile wrote it while the plug-in was
        // loading.
        string config = File.ReadAllText("BepInEx/config/SeltariaBuildCamera.cfg");
        foreach (string line in new[] { "Toggle build mode = B", "Camera Move Speed Multiplier = 3", "Resource Pickup Range = 10",
            "Enable Camera Demister = True", "Enable Light = True", "Light Intensity = 1.5", "Light Range = 40",
            "Invert Mouse Y = False", "Mouse Sensitivity Multiplier = 1" })
        {
            Assert.Contains(line, config);
        }
        // The ordinal sort makes the order independent of patching order; exactly these six names
        // must be patched, no more.
        Assert.Equal(new[] { "LateUpdate", "TakeInput", "Update", "UpdateCamera", "UpdatePlacement", "UpdateStatusEffect" },
            Harmony.GetAllPatchedMethods().Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void HotkeyTogglesWithBuildingToolInHand()
    {
        // With chat focused, B does not toggle.
        Assert.Contains("build camera off", host.Frame("chat B"));
        // Releases B, so the next B is a new press.
        host.Frame("");
        Assert.Contains("build camera on at (0.00, 1.60, 0.00) facing (0.00, 0.00, 0.00)", host.Frame("B"));
        Assert.Contains("[HUD Center] Build Camera: Enabled", hud.ToString());
        host.Frame("W mouse=10,0");
        string off = host.Frame("B");
        Assert.Contains("build camera off", off);
        Assert.Contains("[HUD Center] Build Camera: Disabled", hud.ToString());
        // The game camera is back at the eye but keeps the 20° yaw turned while flying: 10 mouse
        // units gave 20°.
        Assert.Contains("game camera at (0.00, 1.60, 0.00) facing (0.00, 20.00, 0.00)", off);
        FieldInfo tmpPos = typeof(GameCamera).GetField("m_tmpPos", BindingFlags.Instance | BindingFlags.NonPublic);
        FieldInfo tmpRot = typeof(GameCamera).GetField("m_tmpRot", BindingFlags.Instance | BindingFlags.NonPublic);
        // The camera's private pose fields are checked as well as its transform.
        Assert.Equal("(0.00, 1.60, 0.00)", tmpPos.GetValue(GameCamera.instance).ToString());
        Assert.Equal("(0.00, 20.00, 0.00)", ((Quaternion)tmpRot.GetValue(GameCamera.instance)).eulerAngles.ToString());

        host.Frame("equip=none");
        Assert.Contains("build camera off", host.Frame("B"));
        // Hoe is typed Misc by Host.Equip, yet it still counts as a building tool.
        host.Frame("equip=Hoe");
        Assert.Contains("build camera on", host.Frame("B"));
    }

    [Fact]
    public void PuttingTheToolAwayEndsTheFlight()
    {
        host.Frame("B");
        Assert.Contains("build camera off", host.Frame("equip=Sword"));
        // A switch of item reports at top left, while the hotkey reports at the centre.
        Assert.Contains("[HUD TopLeft] Build Camera: Disabled", hud.ToString());
    }

    [Fact]
    public void FlightMovesAlongTheViewWhileThePlayerStays()
    {
        host.Frame("B");
        // W moves 0.25 a frame, 15 units a second at 1/60 s; with LeftShift the step is 0.63 (0.25
        // to 0.88).
        Assert.Contains("build camera on at (0.00, 1.60, 0.25)", host.Frame("W"));
        Assert.Contains("build camera on at (0.00, 1.60, 0.88)", host.Frame("W LeftShift"));
        host.Frame("mouse=0,-10");
        string up = host.Frame("Space");
        // Mouse Y of -10 pitches 20° down; Space lifts by 0.25 (1.60 to 1.85).
        Assert.Contains("build camera on at (0.00, 1.85, 0.88) facing (20.00, 0.00, 0.00)", up);
        Assert.Contains("game camera at (0.00, 1.85, 0.88) facing (20.00, 0.00, 0.00)", up);
        Assert.Contains("player at (0.00, 0.00, 0.00)", up);
    }

    [Fact]
    public void MouseLookTurnsPitchesAndHonoursDeadZoneAndInversion()
    {
        host.Frame("B");
        host.Frame("mouse=10,0");
        // 0.04 lies inside the dead zone, so the view stays put.
        Assert.Contains("facing (0.00, 20.00, 0.00)", host.Frame("mouse=0.04,0.04"));
        // 10 up gives a pitch of -20°, printed as 340; inverted, the next 10 adds 20 back to 0.
        Assert.Contains("facing (340.00, 20.00, 0.00)", host.Frame("mouse=0,10"));
        WithSetting("InvertMouseY", true, () => Assert.Contains("facing (0.00, 20.00, 0.00)", host.Frame("mouse=0,10")));
    }

    [Fact]
    public void ChatStopsFlightAndTheInventoryScreenStopsOnlyTheMouse()
    {
        host.Frame("B");
        Assert.Contains("build camera on at (0.00, 1.60, 0.00) facing (0.00, 0.00, 0.00)", host.Frame("chat W mouse=10,0"));
        // The inventory screen stops only the mouse: W still moves 0.25.
        Assert.Contains("build camera on at (0.00, 1.60, 0.25) facing (0.00, 0.00, 0.00)", host.Frame("menu W mouse=10,0"));
    }

    [Fact]
    public void LightFollowsTheCameraWhileFlying()
    {
        host.Frame("B");
        // Intensity 1.5 and range 40 match the defaults in the settings file; the light sits at
        // the camera.
        Assert.Contains("light spot 1.50/40.00 at (0.00, 1.60, 0.25)", host.Frame("W"));
        Assert.Contains("light none", host.Frame("B"));
        host.Frame("");
        WithSetting("EnableCameraLight", false, () => Assert.Matches("build camera on .*; light none", host.Frame("B")));
    }

    [Fact]
    public void DropsWithinRangeArePickedUpWhileTheInventoryHasRoom()
    {
        host.Frame("B");
        // The camera is at (0, 1.6, 0), so Wood is 10 away and inside the range of 10, while Stone
        // at 10.5 is outside it.
        string line = host.Frame("drop=Wood@0,1.6,10 drop=Stone@0,1.6,10.5");
        Assert.Contains("inventory 1/4: Wood", line);
        Assert.Contains("[HUD TopLeft] Picked up Wood x1", hud.ToString());
        Assert.Null(GameObject.Find("Wood"));
        Assert.NotNull(GameObject.Find("Stone"));

        // Four slots: three Flint fill the inventory and Resin stays on the ground, still there
        // after another frame.
        Assert.Contains("inventory 4/4: Wood, Flint, Flint, Flint", host.Frame("drop=Flint@1,1,1 drop=Flint@1,1,1 drop=Flint@1,1,1 drop=Resin@1,1,1"));
        Assert.NotNull(GameObject.Find("Resin"));
        host.Frame("");
        Assert.NotNull(GameObject.Find("Resin"));
    }

    [Fact]
    public void PlacementAimsFromTheCameraUnlessChatHasFocus()
    {
        host.Frame("B");
        string line = host.Frame("W mouse=0,-10");
        // A 20° downward pitch gives (0, -sin 20°, cos 20°) ≈ (0, -0.34, 0.94), and the reach is
        // 100 against the game's 8.
        Assert.Contains("placement from (0.00, 1.60, 0.25) toward (0.00, -0.34, 0.94) reach 100.00", line);
        Assert.Contains("eye local (0.00, 1.60, 0.00)", line);
        Assert.Contains("placement from (0.00, 1.60, 0.00)", host.Frame("chat"));
    }

    [Fact]
    public void DemisterFollowsTheCameraForTheLocalPlayersDemisterOnly()
    {
        host.Frame("B");
        Assert.Contains("demister at (0.00, 1.60, 0.25)", host.Frame("W"));
        // With the check off, the demister stays at 0.25 while the camera moves on to 0.50.
        WithSetting("EnableDemisterCheck", false, () => Assert.Contains("demister at (0.00, 1.60, 0.25)", host.Frame("W")));
        host.player.m_statusEffects.Clear();
        Character other = new GameObject("Other").AddComponent<Character>();
        other.m_statusEffects.Add(new SE_Stats("SE_Demister", other));
        host.player.m_statusEffects.Add(new SE_Stats("SE_Rested", host.player));
        // Only another character holds SE_Demister now, so the demister stays put as well.
        Assert.Contains("demister at (0.00, 1.60, 0.25)", host.Frame("W"));
    }

    [Fact]
    public void SceneLoadsAroundTheCameraAndThePlayerStaysPut()
    {
        host.Frame("B");
        string line = host.Frame("W");
        Assert.Contains("loading around (0.00, 1.60, 0.25)", line);
        Assert.Contains("player at (0.00, 0.00, 0.00)", line);
        // After the toggle off, loading centres on the player again.
        Assert.Contains("loading around (0.00, 0.00, 0.00)", host.Frame("B"));
    }
}
