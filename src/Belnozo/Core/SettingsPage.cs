/*
 * Draws the settings window through the shared Widgets helper, placing every row at a fixed offset
 * from the panel's top-left corner. It keeps no settings of its own: it reads the live graphics
 * and audio tuning plus the voice settings, microphone list and level the game assigns, and turns
 * each click into an event for the game to handle. Draw lays out the frame, heading, tab strip,
 * the chosen tab's sections and a BACK row, and the tab strip changes Tab through click callbacks.
 * The layout constants are chained, so PanelHeight follows from where the last graphics caption
 * lands. Open, Close and BackOut only flip Showing, and AwaitingTalkKey clears itself once the
 * window is hidden or the sound tab is left.
 */
namespace Belnozo.Core;

using Belnozo.Rendering;
using Belnozo.Rendering.Upscale;

/// <summary>
/// The settings window, with a graphics tab and a sound tab.
///
/// It is centred, and it is taller than the other small windows because it holds
/// every switch of the graphics tab in one column.
/// </summary>
public sealed class SettingsPage
{
    /// <summary>
    /// The widget helper that does all drawing and registers every hover and click area.
    /// </summary>
    private readonly Widgets _w;
    /// <summary>
    /// Backing field for AwaitingTalkKey; the getter may reset it, so read it through the property.
    /// </summary>
    private bool _awaitingTalkKey;

    // The tabs sit above the first row and the BACK button below the last.
    private const float TabsY = 60f, TabWidth = 188f;
    /// <summary>
    /// The tab row spans 60 to 92 below the panel top, so the first section starts 16 pixels under
    /// it.
    /// </summary>
    private const float FirstSectionY = 108f;
    /// <summary>
    /// An ordinary section (heading, 32-pixel row at +24, caption) takes 88 pixels, and sections
    /// sit at multiples of this.
    /// </summary>
    private const float SectionPitch = 88f;
    /// <summary>
    /// The caption sits 64 below a section's top, just under the row that ends at 24 + 32 = 56.
    /// </summary>
    private const float CaptionDrop = 64f;
    // The plant block: heading, four rows of switches and two captions.
    private const float PlantBlockHeight = 224f;
    // The water block: heading, row and two captions.
    private const float WaterBlockHeight = 104f;
    private const int GraphicsSections = 6;
    // The last caption of the Graphics tab: the floor of its content.
    internal const float LastCaptionY = FirstSectionY + 5 * SectionPitch + WaterBlockHeight + PlantBlockHeight + CaptionDrop;
    /// <summary>
    /// 940 + 96 = 1036; the BACK row then sits at 1036 - 24 - 32 = 980, 40 pixels under the last
    /// caption.
    /// </summary>
    internal const float PanelHeight = LastCaptionY + 96f;
    private const float PanelWidth = 400f;
    private const float Step = 40f;
    /// <summary>
    /// RowWidth is 400 - 24 = 376, the width every full-width row uses.
    /// </summary>
    private const float Pad = 12f, RowWidth = PanelWidth - 2 * Pad, Row = 32f;

    /// <summary>
    /// Tabs are drawn left to right in this order; two tabs of 188 fill the 376-pixel row exactly.
    /// </summary>
    private static readonly (SettingsTab Tab, string Label)[] TabLabels =
    [
        (SettingsTab.Graphics, "GRAPHICS"),
        (SettingsTab.Sound, "SOUND"),
    ];

    public SettingsPage(Widgets widgets)
    {
        _w = widgets;
        // Placeholder values until the game assigns the real ones; the level of -100 makes
        // DrawMicLevel draw nothing.
        Voice = new Online.Voice.VoiceSettings(null);
        Microphones = System.Array.Empty<string>();
        MicLevelDb = -100f;
    }

    /// <summary>
    /// The volume events carry the clicked position from VolumeAt, from 0 to 1 in steps of 0.05.
    /// </summary>
    public event System.Action<float>? MusicVolumeRequested;
    public event System.Action<float>? NatureVolumeRequested;
    public event System.Action<float>? BabbleVolumeRequested;
    public event System.Action<float>? GruntVolumeRequested;
    public event System.Action<float>? SfxVolumeRequested;
    public event System.Action<float>? VoiceVolumeRequested;
    /// <summary>
    /// Carries -1 or +1 from the microphone arrows; the page does not change Voice itself.
    /// </summary>
    public event System.Action<int>? MicrophoneStepped;
    public event System.Action? VoiceModeStepped;
    /// <summary>
    /// Carries a sensitivity, which is one minus the clicked slider position.
    /// </summary>
    public event System.Action<float>? VoiceSensitivityRequested;
    /// <summary>
    /// Raised by the key button; the game is expected to set AwaitingTalkKey, since this page never
    /// sets it to true.
    /// </summary>
    public event System.Action? TalkKeyRebindRequested;

    /// <summary>The local voice settings, owned by the game and shown here.</summary>
    public Online.Voice.VoiceSettings Voice { get; set; }

    /// <summary>Names of the capture devices on this machine.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Microphones { get; set; }

    /// <summary>Why the microphone could not start, or null.</summary>
    public string? MicrophoneProblem { get; set; }

    /// <summary>The loudest the microphone has been lately; -100 when off.</summary>
    public float MicLevelDb { get; set; }

    /// <summary>True between pressing the next-key button and the keystroke.</summary>
    public bool AwaitingTalkKey
    {
        get
        {
            // A pending rebind is dropped as soon as it is read while the window is hidden or on
            // the graphics tab, so it cannot outlive the view that showed PRESS A KEY.
            if (_awaitingTalkKey && (!Showing || Tab != SettingsTab.Sound)) _awaitingTalkKey = false;
            return _awaitingTalkKey;
        }
        set => _awaitingTalkKey = value;
    }

    /// <summary>
    /// Carries -1 or +1 from the view distance arrows.
    /// </summary>
    public event System.Action<int>? ViewDistanceRequested;
    /// <summary>Steps the reconstruction technique one step left or right.</summary>
    public event System.Action<int>? UpscalerRequested;
    public event System.Action? VolumetricFogToggled;
    public event System.Action? DepthOfFieldToggled;
    public event System.Action? AmbientOcclusionToggled;
    public event System.Action? HdWaterToggled;
    public event System.Action? WaterRaytracingToggled;
    public event System.Action? SunMoonRaysToggled;
    /// <summary>
    /// Carries which of the eight plant switches was clicked.
    /// </summary>
    public event System.Action<FloraSetting>? FloraSettingToggled;
    public event System.Action? FullscreenToggled;

    public bool Showing { get; private set; }
    public SettingsTab Tab { get; private set; }

    /// <summary>
    /// Keeps whichever tab was shown last.
    /// </summary>
    public void Open() => Showing = true;

    /// <summary>Opens the window on the given tab.</summary>
    internal void Open(SettingsTab tab)
    {
        Showing = true;
        Tab = tab;
    }

    public void Close() => Showing = false;

    /// <summary>
    /// Returns true only when it actually closed the window, so a caller can tell whether the back
    /// action was used up.
    /// </summary>
    public bool BackOut()
    {
        if (!Showing) return false;
        Showing = false;
        return true;
    }

    // The machine ceiling arrives as a number, so the page stays apart from the engine.
    public void Draw(int width, int height, int viewChunks = 16,
                     int machineMaxChunks = 384)
    {
        // Place returns the top-left corner for a panel of this height in a window of the given
        // size.
        var (x, y) = SmallWindow.Place(width, height, PanelHeight);
        _w.Frame(x, y, PanelWidth, PanelHeight);
        SmallWindow.Head(_w, x, y, "SETTINGS");
        DrawTabs(x, y + TabsY);
        // Any tab other than Graphics draws the sound tab.
        if (Tab == SettingsTab.Graphics) DrawGraphics(x, y + FirstSectionY, viewChunks, machineMaxChunks);
        else DrawSound(x, y + FirstSectionY);
        // The BACK row sits at PanelHeight - 56, and clicking it calls Close.
        SmallWindow.MenuRow(_w, x, y + PanelHeight - 24f - Row, "BACK", null, Close);
    }

    private void DrawTabs(float x, float y)
    {
        var tabX = x + Pad;
        foreach (var (tab, label) in TabLabels)
        {
            var active = tab == Tab;
            // The active tab never shows a hover highlight.
            var hot = !active && _w.Hovered(tabX, y, TabWidth, Row);
            // Per-tab copy captured by the click callback below.
            var captured = tab;
            _w.Ui.Rect(tabX, y, TabWidth, Row, active ? Widgets.Panel : Widgets.Shade);
            // The active tab gets top and side borders in the panel colour, so it reads as joined
            // to the panel, while the others are shaded.
            if (active)
            {
                _w.Ui.Rect(tabX, y, TabWidth, 1, Widgets.Border);
                _w.Ui.Rect(tabX, y, 1, Row, Widgets.Border);
                _w.Ui.Rect(tabX + TabWidth - 1, y, 1, Row, Widgets.Border);
            }
            // A 3-pixel accent underline marks the active tab, and a 1-pixel line marks the
            // others.
            var underline = active ? 3f : 1f;
            _w.Ui.Rect(tabX, y + Row - underline, TabWidth, underline, active || hot ? Widgets.Accent : Widgets.Border);
            _w.Label(tabX + Pad, y + 9f, 2, label, active || hot ? Widgets.White : Widgets.Dim);
            // Clicking only sets Tab; the new tab is drawn on the next Draw.
            _w.Hot(tabX, y, TabWidth, Row, () => Tab = captured);
            tabX += TabWidth;
        }
    }

    /// <summary>
    /// Relative to y, the sections land at 0, 88, 176, 264, 352, 456, 544 and 768; the last caption
    /// at 768 + 64 = 832 plus FirstSectionY gives LastCaptionY.
    /// </summary>
    private void DrawGraphics(float x, float y, int viewChunks, int machineMaxChunks)
    {
        _w.SectionHeading(x + Pad, y, RowWidth, "VIEW DISTANCE");
        // The ceiling comes from the caller, while the floor of 8 chunks is fixed here.
        var atBest = viewChunks >= machineMaxChunks;
        var atMin = viewChunks <= 8;
        // The arrows only report a direction; disabling them at either end is all the limiting the
        // page does.
        _w.Button(x + Pad, y + 24f, 36f, Row, "-", () => ViewDistanceRequested?.Invoke(-1), enabled: !atMin);
        // x + 200 is the centre of the 400-wide panel.
        _w.LabelCentred(x + 200f, y + 33f, 2, ViewDistance.Label(viewChunks), Widgets.White);
        _w.Button(x + Pad + RowWidth - 36f, y + 24f, 36f, Row, "+", () => ViewDistanceRequested?.Invoke(1), enabled: !atBest);
        // At-best is checked first, so if the ceiling were 8 or lower the far caption would win.
        _w.Label(x + Pad, y + CaptionDrop, 1,
            atBest ? "AS FAR AS IT GOES - HARDEST ON A SLOW MACHINE"
            : atMin ? "THE SHORTEST, AND THE SMOOTHEST"
            : "FURTHER COSTS FRAMES - THE AREA GROWS BY THE SQUARE",
            Widgets.Dim);

        DrawUpscaler(x, y + SectionPitch);
        DrawFogAndBlur(x, y + 2 * SectionPitch);
        // 264 is 3 * SectionPitch, the fourth section.
        Toggle(x, y + 264f, "AMBIENT OCCLUSION", GraphicsTuning.Current.AmbientOcclusionEnabled, AmbientOcclusionToggled,
            "SOFT SHADOW WHERE THINGS MEET. A SMALL COST OVER THE FRAME.",
            "NOTHING DARKENS WHERE THINGS MEET, AND THE FRAMES ARE CHEAPER.");
        DrawWater(x, y + 4 * SectionPitch);
        // Follows the water block, which is 104 tall rather than one pitch.
        Toggle(x, y + 4 * SectionPitch + WaterBlockHeight, "SUN AND MOON RAYS", GraphicsTuning.Current.SunMoonRaysEnabled, SunMoonRaysToggled,
            "LIGHT STREAMS PAST TREES, HILLS AND CLOUDS. A SMALL COST.",
            "NO SHAFTS OF LIGHT, AND THE FRAMES ARE CHEAPER.");
        DrawPlants(x, y + 5 * SectionPitch + WaterBlockHeight);
        // Placed after the 224-pixel plant block; its caption is the floor that LastCaptionY
        // names.
        Toggle(x, y + 5 * SectionPitch + WaterBlockHeight + PlantBlockHeight, "FULLSCREEN", GraphicsTuning.Current.Fullscreen, FullscreenToggled,
            "F11 GIVES THE WINDOW BACK, FROM ANYWHERE IN THE GAME.",
            "F11 FILLS THE SCREEN, FROM ANYWHERE IN THE GAME.");
    }

    private void DrawUpscaler(float x, float y)
    {
        var upscaler = UpscaleMath.Parse(GraphicsTuning.Current.Upscaler);
        var available = UpscalerAvailable;
        // On a machine without the upscaler the stored choice is shown as Off, whatever it is.
        if (!available) upscaler = UpscaleMode.Off;
        _w.SectionHeading(x + Pad, y, RowWidth, "NVIDIA DLSS");
        var atOff = upscaler == UpscaleMode.Off;
        // UltraPerformance is the end that disables the plus arrow.
        var atTop = upscaler == UpscaleMode.UltraPerformance;
        _w.Button(x + Pad, y + 24f, 36f, Row, "-", () => UpscalerRequested?.Invoke(-1), enabled: available && !atOff);
        _w.LabelCentred(x + 200f, y + 33f, 2, UpscaleMath.Label(upscaler),
            available && !atOff ? Widgets.Good : Widgets.White);
        _w.Button(x + Pad + RowWidth - 36f, y + 24f, 36f, Row, "+", () => UpscalerRequested?.Invoke(1), enabled: available && !atTop);

        // Unavailable wins over every mode; otherwise Off, DLAA and the scaled modes get their own
        // text, the last quoting the render size the game assigned.
        var caption = !available
            ? "NOT ON THIS MACHINE: " + (UpscalerWhyNot ?? "AN NVIDIA RTX CARD IS NEEDED").ToUpperInvariant()
            : upscaler == UpscaleMode.Off ? "EVERY PIXEL DRAWN, THE GAME'S OWN SMOOTHING. THE SLOWEST."
            : upscaler == UpscaleMode.Dlaa ? "EVERY PIXEL DRAWN, DLSS SMOOTHS THE EDGES. NO FRAMES GAINED."
            : $"DRAWS {UpscalerRenderSize.Width}x{UpscalerRenderSize.Height}, DLSS FILLS THE SCREEN. MORE FRAMES.";
        // Capped at 62 characters: 59 kept plus three dots.
        if (caption.Length > 62) caption = caption[..59] + "...";
        _w.Label(x + Pad, y + CaptionDrop, 1, caption, Widgets.Dim);
    }

    /// <summary>Whether the upscaler can run on this machine.</summary>
    public bool UpscalerAvailable { get; set; }

    /// <summary>Why the card is absent, when the game knows.</summary>
    public string? UpscalerWhyNot { get; set; }

    /// <summary>The render resolution the current technique draws at.</summary>
    public (int Width, int Height) UpscalerRenderSize { get; set; }

    /// <summary>
    /// halfWidth is (376 - 8) / 2 = 184, so the blur button starts at x + 12 + 184 + 8 = x + 204.
    /// </summary>
    private void DrawFogAndBlur(float x, float y)
    {
        var live = GraphicsTuning.Current;
        var fog = live.VolumetricFogEnabled;
        var dof = live.DepthOfFieldEnabled;
        // Two switches on the one row, half the width each.
        const float halfWidth = (RowWidth - 8f) / 2f;
        var blurX = x + Pad + halfWidth + 8f;
        var rowY = y + 24f;

        _w.SectionHeading(x + Pad, y, RowWidth, "FOG AND DEPTH OF FIELD");
        // The colour argument turns the button green while on; null leaves the default colour.
        _w.Button(x + Pad, rowY, halfWidth, Row, fog ? "FOG ON" : "FOG OFF", () => VolumetricFogToggled?.Invoke(),
            fog ? Widgets.Good : null, enabled: true);
        _w.Tip(x + Pad, rowY, halfWidth, Row, new Widgets.TipText(
            "VOLUMETRIC FOG",
            "HAZE AND LIGHT SHAFTS LYING IN THE LOW GROUND. OFF IS CHEAPER AND CLEARER."));
        _w.Button(blurX, rowY, halfWidth, Row, dof ? "BLUR ON" : "BLUR OFF", () => DepthOfFieldToggled?.Invoke(),
            dof ? Widgets.Good : null, enabled: true);
        _w.Tip(blurX, rowY, halfWidth, Row, new Widgets.TipText(
            "DEPTH OF FIELD",
            "THE FAR COUNTRY SOFTENS. IT COSTS A PASS OVER THE FRAME."));
        // One caption for each of the four fog and blur combinations.
        var line = fog
            ? dof ? "HAZE IN THE VALLEYS AND A SOFT FAR COUNTRY. TWO PASSES."
                  : "HAZE IN THE VALLEYS, EVERYTHING ELSE SHARP."
            : dof ? "CLEAR AIR, AND THE FAR COUNTRY SOFTENS."
                  : "CLEAR AIR, EVERYTHING SHARP, AND THE FRAMES ARE CHEAPER.";
        _w.Label(x + Pad, y + CaptionDrop, 1, line, Widgets.Dim);
    }

    /// <summary>
    /// Same two-button split as the fog row: 184 pixels each, the second at x + 204.
    /// </summary>
    private void DrawWater(float x, float y)
    {
        var live = GraphicsTuning.Current;
        var water = live.HdWater;
        var raytraced = live.WaterRaytracedReflections;
        // Two switches on the one row, half the width each. Raytracing needs the
        // water switch, so its own button falls away while that is off.
        const float halfWidth = (RowWidth - 8f) / 2f;
        var raytraceX = x + Pad + halfWidth + 8f;
        var rowY = y + 24f;

        _w.SectionHeading(x + Pad, y, RowWidth, "HIGH DEFINITION WATER");
        _w.Button(x + Pad, rowY, halfWidth, Row, water ? "WATER ON" : "WATER OFF", () => HdWaterToggled?.Invoke(),
            water ? Widgets.Good : null, enabled: true);
        _w.Tip(x + Pad, rowY, halfWidth, Row, new Widgets.TipText(
            "HIGH DEFINITION WATER",
            "MURKY WATER THAT MIRRORS THE SKY, THE SUN, THE MOON AND EVERY LAMP NEAR IT."));
        // The button still shows the stored raytraced state while water is off, but it goes green
        // only when both are on, and it is disabled without water.
        _w.Button(raytraceX, rowY, halfWidth, Row, raytraced ? "RAYTRACED ON" : "RAYTRACED OFF", () => WaterRaytracingToggled?.Invoke(),
            raytraced && water ? Widgets.Good : null, enabled: water);
        // The trailing flag is true exactly when the button is disabled, matching the WhyNot text.
        _w.Tip(raytraceX, rowY, halfWidth, Row, new Widgets.TipText(
            "WATER RAYTRACED REFLECTIONS",
            "REFLECTIONS TRACED THROUGH THE BLOCKS AROUND YOU, SO WHAT IS OFF THE SCREEN SHOWS TOO.",
            WhyNot: "NEEDS HIGH DEFINITION WATER."), !water);
        if (water)
        {
            var line = !raytraced
                ? "MIRRORS THE SKY, THE SUN, THE MOON AND EVERY LAMP."
                : "MIRRORS THE SKY AND EVERY LIGHT, AND WHAT IS OFF SCREEN.";
            var cost = raytraced ? "TRACED THROUGH THE BLOCKS AROUND YOU. A SMALL COST." : "RAYTRACED ADDS WHAT IS OFF THE SCREEN, AT A SMALL COST.";
            _w.Label(x + Pad, y + CaptionDrop, 1, line, Widgets.Dim);
            _w.Label(x + Pad, y + CaptionDrop + 14f, 1, cost, Widgets.Dim);
        }
        else
        {
            _w.Label(x + Pad, y + CaptionDrop, 1, "FLAT WATER, AS IT ALWAYS WAS. THE FRAMES ARE CHEAPER.", Widgets.Dim);
        }
    }

    /// <summary>
    /// Eight switches in a two-column grid of four rows, 40 pixels apart.
    /// </summary>
    private void DrawPlants(float x, float y)
    {
        var live = GraphicsTuning.Current;
        _w.SectionHeading(x + Pad, y, RowWidth, "HIGH DEFINITION PLANTS");
        // Two across, in four rows.
        (FloraSetting setting, string label, bool on)[] switches =
        [
            (FloraSetting.Grass, "GRASS", live.HdGrass),
            (FloraSetting.Flowers, "FLOWERS", live.HdFlowers),
            (FloraSetting.Ferns, "FERNS", live.HdFerns),
            (FloraSetting.Mushrooms, "MUSHROOMS", live.HdMushrooms),
            (FloraSetting.Reeds, "REEDS", live.HdReeds),
            (FloraSetting.Bushes, "BUSHES", live.HdBushes),
            (FloraSetting.GroundClutter, "CLUTTER", live.HdGroundClutter),
            (FloraSetting.Sway, "SWAY", live.FlowersSway),
        ];
        const float halfWidth = (RowWidth - 8f) / 2f;
        for (var i = 0; i < switches.Length; i++)
        {
            var (setting, label, on) = switches[i];
            // Column from i % 2 and row from i / 2; BUSHES at i = 5 lands in the right column,
            // third row, at y + 24 + 80.
            var bx = x + Pad + (i % 2) * (halfWidth + 8f);
            var by = y + 24f + (i / 2) * Step;
            _w.Button(bx, by, halfWidth, Row, on ? label + " ON" : label + " OFF",
                () => FloraSettingToggled?.Invoke(setting), on ? Widgets.Good : null, enabled: true);
        }
        // Top of the last row is y + 24 + 3 * 40 = y + 144, so the captions fall at y + 184 and y
        // + 198, inside the 224-pixel block.
        var last = y + 24f + ((switches.Length - 1) / 2) * Step;
        _w.Label(x + Pad, last + Row + 8f, 1, "ON IS BUILT FROM SMALL BLOCKS. OFF IS THE OLD CARDS.", Widgets.Dim);
        _w.Label(x + Pad, last + Row + 22f, 1, "MORE KINDS ON COSTS MORE FRAMES. GRASS COSTS MOST.", Widgets.Dim);
    }

    // The sound tab: one slider for each channel, then the microphone and voice chat.
    private void DrawSound(float x, float y)
    {
        // Each volume is clamped to 0..1 so the fill and knob stay within the track.
        var music = System.Math.Clamp(AudioTuning.Current.MusicVolume, 0f, 1f);
        VolumeSlider(x, y, "MUSIC", music, MusicVolumeRequested,
            caption: music <= 0f ? "SILENCE. THE WORLD KEEPS ITS OWN SOUNDS." : "THE SCORE, UNDER EVERYTHING ELSE YOU CAN HEAR.");
        var nature = System.Math.Clamp(AudioTuning.Current.NatureVolume, 0f, 1f);
        VolumeSlider(x, y + SectionPitch, "NATURE", nature, NatureVolumeRequested,
            caption: nature <= 0f ? "THE WILD IS QUIET. FOOTSTEPS AND WEATHER STAY." : "BIRDS, WIND, WATER AND SURF, WHEREVER YOU STAND.");
        var babble = System.Math.Clamp(AudioTuning.Current.BabbleVolume, 0f, 1f);
        VolumeSlider(x, y + 2 * SectionPitch, "NPC BABBLE", babble, BabbleVolumeRequested,
            caption: babble <= 0f ? "THE VILLAGE TALKS IN SILENCE. THE WORDS STAY." : "THE SUNG VOICE OF EVERYONE WHO TALKS TO YOU.");
        var grunts = System.Math.Clamp(AudioTuning.Current.GruntVolume, 0f, 1f);
        VolumeSlider(x, y + 3 * SectionPitch, "COMBAT GRUNTS", grunts, GruntVolumeRequested,
            caption: grunts <= 0f ? "FIGHTS WITHOUT A CRY. THE BLOWS STILL LAND LOUD." : "CRIES, GRUNTS, SNARLS AND ROARS IN A FIGHT.");
        var sfx = System.Math.Clamp(AudioTuning.Current.SfxVolume, 0f, 1f);
        VolumeSlider(x, y + 4 * SectionPitch, "ALL OTHER SOUNDS", sfx, SfxVolumeRequested,
            caption: sfx <= 0f ? "ONLY VOICES, MUSIC AND NATURE ARE LEFT." : "BLOWS, STEPS, DOORS, WEATHER, MACHINES AND MENUS.");
        var voice = System.Math.Clamp(AudioTuning.Current.VoiceVolume, 0f, 1f);
        VolumeSlider(x, y + 5 * SectionPitch, "VOICE", voice, VoiceVolumeRequested,
            caption: voice <= 0f ? "THE OTHER PLAYERS ARE SILENT. THEY STILL HEAR YOU." : "OTHER PLAYERS TALKING NEAR YOU IN THE ONLINE WORLD.");
        // The device, then the mode, then the threshold, which means nothing off open mic.
        DrawMicrophone(x, y + 6 * SectionPitch);
        DrawVoiceMode(x, y + 7 * SectionPitch);
        // The slider runs opposite to sensitivity: a sensitivity of 0.3 puts the knob at 0.7, and
        // a click at 0.25 asks for a sensitivity of 0.75.
        var sensitivity = System.Math.Clamp(Voice.Sensitivity, 0f, 1f);
        var level = 1f - sensitivity;
        // The slider label shows this threshold in whole decibels instead of a percentage.
        var threshold = Online.Voice.VoiceGate.ThresholdFromSensitivity(sensitivity);
        VolumeSlider(x, y + 8 * SectionPitch, "OPEN MIC THRESHOLD", level,
            picked => VoiceSensitivityRequested?.Invoke(1f - picked),
            caption: Voice.OpenMic
                ? "SPEAK PAST THE KNOB TO OPEN THE MIC. GREEN IS YOUR MIC."
                : "ONLY FOR OPEN MIC. GREEN IS YOUR MIC WHEN IT IS OPEN.",
            label: $"{threshold:F0} DB");
        // Where the level is, so the knob can be set by watching rather than by guessing.
        DrawMicLevel(x + Pad, y + 8 * SectionPitch + 24f);
    }

    private void DrawMicrophone(float x, float y)
    {
        _w.SectionHeading(x + Pad, y, RowWidth, "MICROPHONE");
        // -1 means the system default and disables the minus arrow.
        var at = CurrentMicrophone();
        var atDefault = at <= 0;
        // With no devices the count is 0, so -1 >= -1 and the plus arrow is disabled as well.
        var atLast = at >= Microphones.Count - 1;
        _w.Button(x + Pad, y + 24f, 36f, Row, "-", () => MicrophoneStepped?.Invoke(-1), enabled: !atDefault);
        _w.LabelCentred(x + 200f, y + 33f, 2, MicrophoneLabel(at), Widgets.White);
        _w.Button(x + Pad + RowWidth - 36f, y + 24f, 36f, Row, "+", () => MicrophoneStepped?.Invoke(1), enabled: !atLast);
        // A start-up problem replaces the usual caption and is shown in the danger colour.
        if (MicrophoneProblem is { Length: > 0 } problem)
        {
            _w.Label(x + Pad, y + CaptionDrop, 1, problem, Widgets.DangerText);
            return;
        }
        // The first matching case wins: no devices, then voice off, then open mic, then push to
        // talk.
        var note = Microphones.Count == 0
            ? "NO MICROPHONE FOUND ON THIS MACHINE."
            : !Voice.Enabled ? "NOT USED WHILE VOICE CHAT IS OFF."
            : Voice.OpenMic ? "OPEN MIC: LISTENING WHILE YOU ARE ONLINE, SENT WHEN LOUD."
            : "OPENED WHEN YOU TALK, LET GO 10 SECONDS AFTER.";
        _w.Label(x + Pad, y + CaptionDrop, 1, note, Widgets.Dim);
    }

    // -1 for the system default or a saved name no longer found, else the matching index.
    private int CurrentMicrophone()
    {
        // An empty saved name stands for the system default.
        if (Voice.Microphone.Length == 0) return -1;
        // A prefix match in either direction, ignoring case, so a saved "Headset" finds "Headset
        // (2)"; the first device that matches wins.
        for (var i = 0; i < Microphones.Count; i++)
            if (Microphones[i].StartsWith(Voice.Microphone, System.StringComparison.OrdinalIgnoreCase) ||
                Voice.Microphone.StartsWith(Microphones[i], System.StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    private string MicrophoneLabel(int at)
    {
        var label = at < 0 ? "SYSTEM DEFAULT" : Microphones[at].ToUpperInvariant();
        // Names are capped at 22 characters: 21 kept plus a dot.
        return label.Length <= 22 ? label : label[..21] + ".";
    }

    // Two halves of the row: the mode, then the push-to-talk key.
    private void DrawVoiceMode(float x, float y)
    {
        // 184 matches the half width used elsewhere, so the key button starts at x + 204.
        const float modeWidth = 184f;
        var keyX = x + Pad + modeWidth + 8f;
        var rowY = y + 24f;
        var enabled = Voice.Enabled;
        var open = Voice.OpenMic;
        // OFF when voice is disabled, whatever OpenMic holds.
        var mode = !enabled ? "OFF" : open ? "OPEN MIC" : "PUSH TO TALK";
        _w.SectionHeading(x + Pad, y, RowWidth, "VOICE CHAT");
        _w.Button(x + Pad, rowY, modeWidth, Row, mode, () => VoiceModeStepped?.Invoke(),
            enabled ? Widgets.Good : null, enabled: true);
        _w.Tip(x + Pad, rowY, modeWidth, Row, new Widgets.TipText(
            "VOICE CHAT",
            "PUSH TO TALK, OPEN MIC, OR OFF. PUSH TO TALK IS THE DEFAULT SO NOBODY IS HEARD BY ACCIDENT."));
        // The push-to-talk key, only live under push to talk.
        var captured = AwaitingTalkKey ? "PRESS A KEY" : "KEY: " + Voice.TalkKey.ToUpperInvariant();
        _w.Button(keyX, rowY, modeWidth, Row, captured, () => TalkKeyRebindRequested?.Invoke(),
            AwaitingTalkKey ? Widgets.Accent : null, enabled: enabled && !open);
        _w.Tip(keyX, rowY, modeWidth, Row, new Widgets.TipText(
            "PUSH-TO-TALK KEY",
            "HOLD IT TO TALK. PRESS THIS, THEN THE KEY YOU WANT.",
            WhyNot: "ONLY FOR PUSH TO TALK."), !enabled || open);
        // With voice off that caption wins even during a rebind; otherwise the waiting prompt
        // comes before the mode text.
        var line = !enabled ? "NO ONE HEARS YOU AND YOU HEAR NO ONE."
            : AwaitingTalkKey ? "PRESS THE KEY YOU WANT. ESC CANCELS. GAME KEYS ARE REFUSED."
            : open ? "OTHERS HEAR YOU WHEN YOU SPEAK UP, AND A MOMENT AFTER."
            : "HOLD " + Voice.TalkKey.ToUpperInvariant() + " TO TALK. HEARD WITHIN 40 BLOCKS.";
        _w.Label(x + Pad, y + CaptionDrop, 1, line, Widgets.Dim);
    }

    // A strip along the threshold row that moves with the voice, drawn even when open mic is off.
    private void DrawMicLevel(float x, float trackY)
    {
        // At -99 dB or below the strip is skipped, which covers the -100 used for off.
        if (MicLevelDb <= -99f) return;
        // Maps -60 dB to -20 dB onto 0 to 1: -40 dB fills half, while -70 gives 0 and -10 gives 1.
        var fill = System.Math.Clamp((MicLevelDb + 60f) / 40f, 0f, 1f);
        // A 6-pixel strip along the bottom of the track, inside its 1-pixel border.
        _w.Ui.Rect(x + 1f, trackY + Row - 7f, (RowWidth - 2f) * fill, 6f, Widgets.GoodText);
    }

    /// <summary>A heading, a full width ON or OFF row and its caption.</summary>
    private void Toggle(float x, float y, string heading, bool on, System.Action? toggled, string onCaption, string offCaption)
    {
        // The same heading, row and caption spacing as an ordinary section, so it fits one
        // SectionPitch.
        _w.SectionHeading(x + Pad, y, RowWidth, heading);
        _w.Button(x + Pad, y + 24f, RowWidth, Row, on ? "ON" : "OFF", () => toggled?.Invoke(),
            on ? Widgets.Good : null, enabled: true);
        _w.Label(x + Pad, y + CaptionDrop, 1, on ? onCaption : offCaption, Widgets.Dim);
    }

    /// <summary>
    /// The value is expected in 0..1; callers clamp it first.
    /// </summary>
    private void VolumeSlider(float x, float y, string heading, float value, System.Action<float>? picked, string caption, string? label = null)
    {
        _w.SectionHeading(x + Pad, y, RowWidth, heading);
        var trackX = x + Pad;
        var rowY = y + 24f;
        _w.Ui.Rect(trackX, rowY, RowWidth, Row, Widgets.Fade(Widgets.Shade, 0.72f));
        _w.Ui.RectOutline(trackX, rowY, RowWidth, Row, 1, Widgets.Border);
        // The accent fill grows from the left edge with the value, inside the border.
        _w.Ui.Rect(trackX + 1f, rowY + 1f, (RowWidth - 2f) * value, Row - 2f, Widgets.Accent);
        // A 4-pixel knob centred on the end of the fill, kept inside the track: 0 gives offset 0,
        // and 1 gives 372, which is clamped to 370.
        _w.Ui.Rect(trackX + System.Math.Clamp((RowWidth - 2f) * value - 2f, 0f, RowWidth - 6f), rowY - 3f, 4f, Row + 6f, Widgets.White);
        // The label parameter overrides the percentage, which the threshold slider uses for its
        // decibel text.
        _w.LabelCentred(x + 200f, rowY + 9f, 2, label ?? (value <= 0f ? "OFF" : $"{value * 100f:F0}%"), Widgets.White);
        // The mouse X is read when the click lands, not when the row is drawn.
        _w.Hot(trackX, rowY, RowWidth, Row, () => picked?.Invoke(VolumeAt(_w.Mouse.X, trackX, RowWidth)));
        _w.Label(x + Pad, y + CaptionDrop, 1, caption, Widgets.Dim);
    }

    /// <summary>The twentieth of full a click lands on, along a bar starting at the left edge.</summary>
    internal static float VolumeAt(float clickX, float trackX, float trackWidth)
    {
        // A zero or negative width returns 0 instead of dividing by it.
        if (trackWidth <= 0f) return 0f;
        // Snaps to twentieths: with trackX 12 and width 376, a click at 100 gives 88 / 376 ≈
        // 0.234, times 20 ≈ 4.68, rounded to 5, so 0.25; exact halves round to even.
        return System.MathF.Round(System.Math.Clamp((clickX - trackX) / trackWidth, 0f, 1f) * 20f) / 20f;
    }
}
