/*
 * Declares the mod's settings as public static BepInEx config entries and binds them all to one
 * ConfigFile, so other code reads or writes a setting through S.Name.Value. Bind is the single
 * entry point. It binds the first groups of entries, then calls BindLookAndTools, which sets File
 * and binds the next group before calling BindExtras for the rest. Until Bind has run, every entry
 * field holds its default null, so Anim, ResetStyle and ResetTags would throw a
 * NullReferenceException if called earlier. ResetStyle and ResetTags write default values back
 * into entries that are already bound; they never rebind.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace TorriFen
{
    /// <summary>
    /// The class has no instance state, so the fields are shared process-wide. A second call to
    /// Bind with another ConfigFile would point every field at that file's entries instead.
    /// </summary>
    public static class S
    {
        /// <summary>
        /// Bind gives Pattern, Corners, BtnStyleOv, GlowOv, TitleGrad and LayoutOverride a default
        /// of -1, while Preset and Palette default to 0.
        /// </summary>
        public static ConfigEntry<int> Preset, Palette, Pattern, Corners, BtnStyleOv, GlowOv, TitleGrad,
            LayoutOverride;
        /// <summary>
        /// MenuFont stores a font name. "Preset" is both its default in Bind and the value
        /// ResetStyle writes back.
        /// </summary>
        public static ConfigEntry<string> MenuFont;
        /// <summary>
        /// MenuHand and OpenMode store the small integer codes listed in their Bind descriptions.
        /// ClickSound stores an index whose default is 66.
        /// </summary>
        public static ConfigEntry<int> MenuHand, OpenMode, ClickSound;
        /// <summary>
        /// The defaults are 0.8 for Scale, 1 for Opacity, 0.17 for Height and 0.07 for Reach.
        /// ResetStyle restores exactly these numbers.
        /// </summary>
        public static ConfigEntry<float> Scale, Opacity, Height, Reach;
        public static ConfigEntry<bool> Animations, Smooth, Sounds, Haptics, ShowPointer;

        /// <summary>
        /// Each of these is an integer code. Mode selects one of the three layouts named in its
        /// Bind description, and all three default to 0.
        /// </summary>
        public static ConfigEntry<int> Mode, HoloTint, DateFormat;
        public static ConfigEntry<float> WatchSize, HoloHeight, PalmAngle, WatchForward, WatchUp;
        public static ConfigEntry<bool> WatchAnalog, Clock24, HoloFlicker, HoloScan, HoloBeam;
        /// <summary>
        /// PalmAxis starts as an empty string and, per its Bind description, is filled in by
        /// calibration. So an empty value is the normal state on a fresh file.
        /// </summary>
        public static ConfigEntry<string> PalmAxis;

        /// <summary>
        /// Tags is bound under the key Enabled in the Nametags section. The other flags are bound
        /// under Show… keys, plus LavaTags and PlatformIcons.
        /// </summary>
        public static ConfigEntry<bool> Tags, TagPlatform, TagMods, TagFps, TagDistance, TagStatus, TagSpeaking, TagSelf, TagLava, TagIcons;
        public static ConfigEntry<int> TagPreset, TagColorMode, TagBadges;
        public static ConfigEntry<string> TagFont;
        public static ConfigEntry<float> TagSize, TagHeight, TagMaxDist, IconSize;

        /// <summary>
        /// These World codes default to 0, and both World flags default to false.
        /// </summary>
        public static ConfigEntry<int> TimeOfDay, Weather;
        public static ConfigEntry<bool> LockTime, NoFog;
        public static ConfigEntry<float> RenderScale, LodBias;
        public static ConfigEntry<int> ShadowMode, Msaa, TexQuality;
        public static ConfigEntry<bool> Particles, ShowMenuCost;

        /// <summary>
        /// FxOn defaults to false and every Fx float defaults to 0, so a new config file starts
        /// with the shader entries off and all sliders at zero.
        /// </summary>
        public static ConfigEntry<bool> FxOn;
        public static ConfigEntry<float> FxSat, FxContrast, FxExposure, FxTemp, FxBloom, FxVignette, FxGrain;
        /// <summary>
        /// FxProfiles keeps every saved shader profile in one string entry, which starts empty.
        /// </summary>
        public static ConfigEntry<string> FxProfiles;

        /// <summary>
        /// ColorBlind defaults to 0. CbStrength, TextScale and HapticStrength default to 1.
        /// </summary>
        public static ConfigEntry<int> ColorBlind;
        public static ConfigEntry<float> CbStrength, TextScale, HapticStrength;
        /// <summary>
        /// ReduceMotion also feeds Anim, so turning it on makes Anim false even while Animations
        /// stays true.
        /// </summary>
        public static ConfigEntry<bool> SafeBadges, HighContrast, ReduceMotion;

        /// <summary>
        /// HudOn defaults to false, while each individual HUD item flag defaults to true.
        /// </summary>
        public static ConfigEntry<bool> HudOn, HudFps, HudPing, HudClock, HudRoom, HudBattery, HudMic;

        /// <summary>
        /// KnownModKeys starts empty. VanillaKeys starts with a single key already listed.
        /// </summary>
        public static ConfigEntry<string> KnownModKeys, VanillaKeys;
        public static ConfigEntry<bool> AutoLearn, InfoGun;

        /// <summary>
        /// ProxMute is a float with a default of 0.
        /// </summary>
        public static ConfigEntry<float> ProxMute;

        /// <summary>
        /// CamMode defaults to 0 and MirrorQuality to 1, the middle of the three levels in its
        /// description.
        /// </summary>
        public static ConfigEntry<int> CamMode, MirrorQuality;
        public static ConfigEntry<float> CamFov, CamSmooth, CamDistance, MirrorSize;
        public static ConfigEntry<bool> HideUi, HideTags, CamRightShoulder;

        /// <summary>
        /// Favorites and History live in the Room section and start empty. Outfits is bound in its
        /// own Outfits section under the key Slots, with "||" as its default.
        /// </summary>
        public static ConfigEntry<string> Favorites, History, Outfits;

        /// <summary>
        /// Holds the ConfigFile the entries were bound to. It is set inside BindLookAndTools, so it is
        /// also null until Bind has been called.
        /// </summary>
        public static ConfigFile File;

        /// <summary>
        /// Binds every entry to the given file, then chains into BindLookAndTools and BindExtras.
        /// BepInEx looks each entry up by section and key, so a value already saved in the file wins over the
        /// default given here. Renaming a section or key makes the old saved value unreachable, and
        /// the default comes back.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Each call has the form Bind(section, key, default, description). The section and key
            // together identify the entry, so Style/Preset here and Nametags/Preset further down
            // are two separate settings.
            Preset = c.Bind("Style", "Preset", 0, "");
            Palette = c.Bind("Style", "Palette", 0, "");
            // The key written to the file is "Font", not the field name MenuFont. The field can be
            // renamed freely, but changing the key would lose the saved value.
            MenuFont = c.Bind("Style", "Font", "Preset", "");
            Pattern = c.Bind("Style", "Pattern", -1, "");
            Corners = c.Bind("Style", "Corners", -1, "");
            BtnStyleOv = c.Bind("Style", "ButtonStyle", -1, "");
            GlowOv = c.Bind("Style", "Glow", -1, "");
            TitleGrad = c.Bind("Style", "TitleGradient", -1, "");
            LayoutOverride = c.Bind("Style", "LayoutOverride", -1, "");
            MenuHand = c.Bind("Style", "MenuHand", 0, "0 = left, 1 = right (left-handed mode)");
            OpenMode = c.Bind("Style", "OpenMode", 0, "0 = hold, 1 = tap");
            Scale = c.Bind("Style", "Scale", 0.8f, "");
            Opacity = c.Bind("Style", "Opacity", 1f, "");
            Height = c.Bind("Style", "Height", 0.17f, "");
            Reach = c.Bind("Style", "PointerReach", 0.07f, "");
            Animations = c.Bind("Style", "Animations", true, "");
            Smooth = c.Bind("Style", "SmoothFollow", true, "");
            Sounds = c.Bind("Style", "ClickSounds", true, "");
            ClickSound = c.Bind("Style", "ClickSoundIndex", 66, "");
            Haptics = c.Bind("Style", "Haptics", true, "");
            ShowPointer = c.Bind("Style", "ShowPointer", true, "");

            // The Modes section is also extended in BindExtras with PalmLock. Entries are grouped
            // by section name, not by which method binds them.
            Mode = c.Bind("Modes", "Mode", 0, "0 = Classic, 1 = Watch, 2 = Holo Projector");
            WatchSize = c.Bind("Modes", "WatchSize", 1f, "");
            WatchAnalog = c.Bind("Modes", "WatchAnalog", false, "");
            Clock24 = c.Bind("Modes", "Clock24h", false, "");
            DateFormat = c.Bind("Modes", "DateFormat", 0, "0 = Wed Nov 25, 1 = 11/25, 2 = 25/11, 3 = 2026-11-25");
            // The default here is negative, -0.07, which the description ties to moving toward the
            // wrist. WatchUp, below, defaults to +0.02.
            WatchForward = c.Bind("Modes", "WatchOffsetForward", -0.07f, "Watch position along your hand (negative = toward wrist)");
            WatchUp = c.Bind("Modes", "WatchOffsetUp", 0.02f, "");
            HoloTint = c.Bind("Modes", "HoloTint", 0, "0 classic blue, 1 theme, 2 green, 3 red, 4 purple");
            HoloFlicker = c.Bind("Modes", "HoloFlicker", true, "");
            HoloScan = c.Bind("Modes", "HoloScanlines", true, "");
            HoloBeam = c.Bind("Modes", "HoloBeam", true, "");
            HoloHeight = c.Bind("Modes", "HoloHeight", 0.12f, "");
            // The value is measured in degrees, with a default of 50.
            PalmAngle = c.Bind("Modes", "PalmAngle", 50f, "How flat your palm must be (degrees from straight up)");
            PalmAxis = c.Bind("Modes", "PalmAxis", "", "Calibrated palm direction (set from the Modes tab)");

            // "Enabled" is also used as a key in the Shaders and HUD sections. Only the section
            // name keeps these three entries apart.
            Tags = c.Bind("Nametags", "Enabled", true, "");
            TagPreset = c.Bind("Nametags", "Preset", 0, "");
            TagFont = c.Bind("Nametags", "Font", "Preset", "");
            TagColorMode = c.Bind("Nametags", "NameColor", -1, "");
            TagBadges = c.Bind("Nametags", "Badges", -1, "");
            TagSize = c.Bind("Nametags", "Size", 1f, "");
            TagHeight = c.Bind("Nametags", "Height", 0.3f, "");
            TagMaxDist = c.Bind("Nametags", "MaxDistance", 40f, "");
            TagPlatform = c.Bind("Nametags", "ShowPlatform", true, "");
            TagMods = c.Bind("Nametags", "ShowMods", true, "");
            TagFps = c.Bind("Nametags", "ShowFps", true, "");
            TagDistance = c.Bind("Nametags", "ShowDistance", false, "");
            TagStatus = c.Bind("Nametags", "ShowTagged", true, "");
            TagSpeaking = c.Bind("Nametags", "ShowSpeaking", true, "");
            TagSelf = c.Bind("Nametags", "ShowOwnTag", false, "");
            TagLava = c.Bind("Nametags", "LavaTags", true, "Tagged players' tags use their tagged skin");
            TagIcons = c.Bind("Nametags", "PlatformIcons", true, "");
            IconSize = c.Bind("Nametags", "IconSize", 1f, "");

            // The World and Performance integers all default to 0. For Shadows, AntiAliasing and
            // Textures, the descriptions say 0 means keep the game's own setting.
            TimeOfDay = c.Bind("World", "TimeOfDay", 0, "");
            Weather = c.Bind("World", "Weather", 0, "");
            LockTime = c.Bind("World", "LockTime", false, "");
            NoFog = c.Bind("World", "RemoveFog", false, "");

            // RenderScale defaults to 1. LodBias defaults to 0, which its description treats as
            // the game default rather than a bias of zero.
            RenderScale = c.Bind("Performance", "RenderScale", 1f, "");
            ShadowMode = c.Bind("Performance", "Shadows", 0, "0 game, 1 off, 2 low, 3 high");
            Msaa = c.Bind("Performance", "AntiAliasing", 0, "0 game, 1 off, 2 2x, 3 4x");
            TexQuality = c.Bind("Performance", "Textures", 0, "0 game, 1 full, 2 half, 3 quarter");
            LodBias = c.Bind("Performance", "LodBias", 0f, "0 = game default");
            Particles = c.Bind("Performance", "Particles", true, "");
            ShowMenuCost = c.Bind("Performance", "ShowMenuCost", false, "");

            // The Shaders section holds an on/off switch, seven sliders that default to zero, and
            // a single string for saved profiles.
            FxOn = c.Bind("Shaders", "Enabled", false, "");
            FxSat = c.Bind("Shaders", "Saturation", 0f, "");
            FxContrast = c.Bind("Shaders", "Contrast", 0f, "");
            FxExposure = c.Bind("Shaders", "Brightness", 0f, "");
            FxTemp = c.Bind("Shaders", "Temperature", 0f, "");
            FxBloom = c.Bind("Shaders", "Bloom", 0f, "");
            FxVignette = c.Bind("Shaders", "Vignette", 0f, "");
            FxGrain = c.Bind("Shaders", "Grain", 0f, "");
            FxProfiles = c.Bind("Shaders", "Profiles", "", "Saved shader profiles");

            // The Accessibility entries are bound here. ReduceMotion is the one that Anim reads
            // directly.
            ColorBlind = c.Bind("Accessibility", "ColorBlindMode", 0, "");
            CbStrength = c.Bind("Accessibility", "ColorBlindStrength", 1f, "");
            SafeBadges = c.Bind("Accessibility", "SafeBadges", false, "");
            HighContrast = c.Bind("Accessibility", "HighContrast", false, "");
            TextScale = c.Bind("Accessibility", "TextScale", 1f, "");
            ReduceMotion = c.Bind("Accessibility", "ReduceMotion", false, "");
            HapticStrength = c.Bind("Accessibility", "HapticStrength", 1f, "");

            // The HUD section gains Style, Position and Graph in BindLookAndTools. Those keys
            // differ from the ones bound here, so they do not clash.
            HudOn = c.Bind("HUD", "Enabled", false, "");
            HudFps = c.Bind("HUD", "Fps", true, "");
            HudPing = c.Bind("HUD", "Ping", true, "");
            HudClock = c.Bind("HUD", "Clock", true, "");
            HudRoom = c.Bind("HUD", "Room", true, "");
            HudBattery = c.Bind("HUD", "Battery", true, "");
            HudMic = c.Bind("HUD", "Mic", true, "");

            // This string uses the key=name;key2=name format given in its description, and it
            // starts empty.
            KnownModKeys = c.Bind("ModChecker", "KnownKeys", "", "Rename keys. Format: key=Pretty Name;key2=Other");
            VanillaKeys = c.Bind("ModChecker", "IgnoredKeys", "didTutorial", "Base-game keys that are NOT mods");
            AutoLearn = c.Bind("ModChecker", "AutoLearnBaseKeys", true, "");
            InfoGun = c.Bind("ModChecker", "InfoGun", true, "");

            // The Voice section holds only this one float, which defaults to 0.
            ProxMute = c.Bind("Voice", "ProximityMute", 0f, "");

            // The Camera defaults are FOV 90, smoothing 0.6 and third-person distance 1.3.
            // HideMenuFromRecording starts true and HideNametagsFromRecording starts false.
            CamMode = c.Bind("Camera", "Mode", 0, "");
            CamFov = c.Bind("Camera", "Fov", 90f, "");
            CamSmooth = c.Bind("Camera", "Smoothing", 0.6f, "");
            CamDistance = c.Bind("Camera", "ThirdPersonDistance", 1.3f, "");
            CamRightShoulder = c.Bind("Camera", "RightShoulder", true, "");
            HideUi = c.Bind("Camera", "HideMenuFromRecording", true, "");
            HideTags = c.Bind("Camera", "HideNametagsFromRecording", false, "");
            MirrorSize = c.Bind("Camera", "MirrorSize", 0.55f, "");
            MirrorQuality = c.Bind("Camera", "MirrorQuality", 1, "0 low, 1 medium, 2 high");

            // The Room lists are stored as plain strings that start empty.
            Favorites = c.Bind("Room", "Favorites", "", "");
            History = c.Bind("Room", "History", "", "");
            Outfits = c.Bind("Outfits", "Slots", "||", "");

            // BindLookAndTools binds the second group of entries and sets File. It then calls
            // BindExtras, so one call to Bind covers all three groups.
            BindLookAndTools(c);
        }

        /// <summary>
        /// Anim reads both entries on every access, so a change in the menu takes effect
        /// immediately. For example, Animations=true and ReduceMotion=false gives true, but once
        /// ReduceMotion is true the result is false whatever Animations holds.
        /// </summary>
        public static bool Anim { get { return Animations.Value && !ReduceMotion.Value; } }

        /// <summary>
        /// Writes the same defaults that Bind gave the Style entries. MenuHand and ClickSound are
        /// not touched and keep their current values.
        /// </summary>
        public static void ResetStyle()
        {
            // Assigning to Value goes through BepInEx, which raises each entry's SettingChanged
            // event and saves the file when the file's SaveOnConfigSet is enabled.
            Preset.Value = 0; Palette.Value = 0; MenuFont.Value = "Preset";
            Pattern.Value = -1; Corners.Value = -1; BtnStyleOv.Value = -1; GlowOv.Value = -1; TitleGrad.Value = -1;
            LayoutOverride.Value = -1;
            OpenMode.Value = 0; Scale.Value = 0.8f; Opacity.Value = 1f; Height.Value = 0.17f; Reach.Value = 0.07f;
            Animations.Value = true; Smooth.Value = true; Sounds.Value = true; Haptics.Value = true; ShowPointer.Value = true;
        }

        /// <summary>
        /// Restores only the nametag look values: preset, font, colour mode, badges, size, height,
        /// maximum distance and icon size.
        /// </summary>
        public static void ResetTags()
        {
            // Tags, TagLava, TagIcons and the Show… flags are not reset here, so they keep
            // whatever the user chose.
            TagPreset.Value = 0; TagFont.Value = "Preset"; TagColorMode.Value = -1; TagBadges.Value = -1;
            TagSize.Value = 1f; TagHeight.Value = 0.3f; TagMaxDist.Value = 40f; IconSize.Value = 1f;
        }

        // Theme-changer look overrides. -1 / "Same as body" means "use what the preset picked".
        public static ConfigEntry<int> OpenAnim, TabStyle, ToggleStyle, BtnShape, PointerStyle, SoundPack, HapticPattern, BgAnim, Lang, OpenButton;
        /// <summary>
        /// CustomTheme uses -1 as its default, which the description says means none.
        /// </summary>
        public static ConfigEntry<int> CustomTheme;
        /// <summary>
        /// TitleFont defaults to "Same as body" and Wallpaper to "None". CustomThemes starts as an
        /// empty string.
        /// </summary>
        public static ConfigEntry<string> TitleFont, Wallpaper, CustomThemes;
        public static ConfigEntry<float> WallpaperDim;
        public static ConfigEntry<bool> Shadows, PageSlide;
        /// <summary>
        /// Pinned is a plain static bool rather than a ConfigEntry, so it is never written to the
        /// file and is false again each time the assembly loads.
        /// </summary>
        public static bool Pinned = false;
        /// <summary>
        /// HudStyle and HudPos both default to 0, and HudGraph defaults to false. All three sit in
        /// the HUD section.
        /// </summary>
        public static ConfigEntry<int> HudStyle, HudPos;
        public static ConfigEntry<bool> HudGraph;
        /// <summary>
        /// Every alert flag defaults to true except AlertFull, which is bound under the key
        /// RoomFull with a default of false.
        /// </summary>
        public static ConfigEntry<bool> AlertJoin, AlertLeave, AlertModded, AlertTagged, AlertFull, AlertSound, AlertAntiReport;
        public static ConfigEntry<bool> AutoRejoin, MusicShuffle, TourDone, FxFallback;
        /// <summary>
        /// BreakMinutes and GoalMinutes both default to 0.
        /// </summary>
        public static ConfigEntry<int> BreakMinutes, GoalMinutes;
        public static ConfigEntry<float> MusicVol;
        /// <summary>
        /// All four are text entries with empty defaults. AntiReportKeys uses ';' as its separator,
        /// per its description.
        /// </summary>
        public static ConfigEntry<string> Quick, AntiReportKeys, Wishlist, PlayDate;
        /// <summary>
        /// PlaySeconds is a float that starts at 0 and sits in the Tools section next to PlayDate.
        /// </summary>
        public static ConfigEntry<float> PlaySeconds;

        // Eye candy, auto themes, intro scene.
        public static ConfigEntry<bool> Splash, Parallax, Shimmer, Bursts, Visualizer;
        /// <summary>
        /// AutoTheme, IntroScene, IntroStyle and IntroMood default to 0. IntroSpeed defaults to 1,
        /// the middle of its three speeds.
        /// </summary>
        public static ConfigEntry<int> AutoTheme, IntroScene, IntroStyle, IntroMood, IntroSpeed;
        public static ConfigEntry<bool> IntroStars, IntroGlow, GlassLive;
        public static ConfigEntry<int> GlassFrost;
        /// <summary>
        /// TermsAccepted starts false. It sits in the Legal section with TermsAcceptedOn and
        /// MoveWarned.
        /// </summary>
        public static ConfigEntry<bool> TermsAccepted;
        public static ConfigEntry<bool> RsOn, RsLite, RsDeband;
        public static ConfigEntry<bool> Menu3D, PalmLock;
        public static ConfigEntry<float> Depth3D;
        /// <summary>
        /// Most Rs floats default to 0. The exceptions are Gamma at 1, Vibrance at 0.1 and Sharpen
        /// at 0.35.
        /// </summary>
        public static ConfigEntry<float> RsVibrance, RsSaturation, RsContrast, RsExposure, RsGamma, RsWarmth, RsSharpen, RsVignette, RsBloom, RsShadows, RsHighlights;
        public static ConfigEntry<string> RsLookName;
        public static ConfigEntry<bool> AlertCheats, CheckBehaviour, CheckCosmetics, CheckConsole;

        /// <summary>
        /// The Mods toggles all default to false except ModDoodleRainbow and ModSpawnGravity, which
        /// default to true.
        /// </summary>
        public static ConfigEntry<bool> ModTrails, ModSpeedLines, ModPrints, ModRings, ModDoodle, ModDoodleRainbow,
            ModBubbles, ModBall, ModSpawnGravity, ModLaser;
        /// <summary>
        /// ModWeather defaults to 0, which its description lists as off.
        /// </summary>
        public static ConfigEntry<int> ModWeather;
        public static ConfigEntry<float> ModTrailLength, ModSpawnSize;

        // Movement and "overpowered" mods; MoveWarned records that the movement notice was accepted.
        public static ConfigEntry<bool> MoveWarned, MoveFly, MoveNoclip, MoveIron, MoveSpeed, MoveDash, MoveStick, MoveLowGrav,
            MoveLongArms, MovePlatforms, MoveWallWalk, MoveGrapple;
        /// <summary>
        /// The movement strengths default to FlySpeed 12, IronMonkePower 10, SpeedMultiplier 1.5,
        /// DashPower 12, WalkSpeed 4, Gravity 0.3, ArmScale 1.3 and GrapplePull 18.
        /// </summary>
        public static ConfigEntry<float> MoveFlySpeed, MoveIronPower, MoveSpeedMult, MoveDashPower, MoveWalkSpeed, MoveGravity,
            MoveArmScale, MoveGrapplePull;
        /// <summary>
        /// Every Overpowered toggle defaults to false.
        /// </summary>
        public static ConfigEntry<bool> OpTeleGun, OpAirJump, OpRewind, OpHover, OpJetpack, OpBlink, OpSize;
        /// <summary>
        /// These defaults are JumpPower 6, JetpackPower 20, BlinkDistance 6 and SizeScale 0.5.
        /// </summary>
        public static ConfigEntry<float> OpJumpPower, OpJetPower, OpBlinkDist, OpSizeScale;

        /// <summary>
        /// TermsAcceptedOn is a companion string to TermsAccepted and starts empty.
        /// </summary>
        public static ConfigEntry<string> TermsAcceptedOn;
        public static ConfigEntry<bool> Speedo, Ghost, Metronome;
        public static ConfigEntry<bool> ComfortVignette, NightDimmer, IdleMute, ClapGesture, WristWidgets;
        public static ConfigEntry<bool> FriendAlerts, SmartAlerts, LoudGuard, VoiceBalance, AutoMoments;
        public static ConfigEntry<bool> HoverCard, CamStats;
        /// <summary>
        /// MetronomeBpm defaults to 120 and ComfortStrength to 0.6.
        /// </summary>
        public static ConfigEntry<float> MetronomeBpm, ComfortStrength;
        /// <summary>
        /// Each of these lists is stored as one string, and all of them start empty.
        /// </summary>
        public static ConfigEntry<string> Records, Waypoints, Achieved, Showcase, DailyDone, ColorPresets, NamePresets, TaggedBy;

        /// <summary>
        /// Sets File first, so that every entry bound from here on belongs to the same ConfigFile
        /// that Bind received. Adds the Look, HUD, Alerts and Tools entries, then continues into
        /// BindExtras.
        /// </summary>
        static void BindLookAndTools(ConfigFile c)
        {
            // File is assigned before anything else here, so it is already set by the time
            // BindExtras runs.
            File = c;
            // The Look section is split between this method and BindExtras, which adds
            // LiquidGlassLive, LiquidGlassFrost, Menu3D and Depth3D. BepInEx writes them out
            // together under one section.
            OpenAnim = c.Bind("Look", "OpenAnimation", 0, "");
            TabStyle = c.Bind("Look", "TabStyle", 0, "");
            ToggleStyle = c.Bind("Look", "ToggleStyle", 0, "");
            BtnShape = c.Bind("Look", "ButtonShape", -1, "-1 = preset");
            PointerStyle = c.Bind("Look", "PointerStyle", 0, "");
            SoundPack = c.Bind("Look", "SoundPack", 0, "");
            HapticPattern = c.Bind("Look", "HapticPattern", 0, "");
            BgAnim = c.Bind("Look", "BackgroundAnimation", -1, "-1 = preset");
            Lang = c.Bind("Look", "Language", 0, "");
            OpenButton = c.Bind("Look", "OpenButton", 0, "0 = Y/B, 1 = X/A");
            CustomTheme = c.Bind("Look", "CustomTheme", -1, "-1 = none");
            TitleFont = c.Bind("Look", "TitleFont", "Same as body", "");
            Wallpaper = c.Bind("Look", "Wallpaper", "None", "");
            CustomThemes = c.Bind("Look", "CustomThemes", "", "");
            WallpaperDim = c.Bind("Look", "WallpaperDim", 0.45f, "");
            Shadows = c.Bind("Look", "Shadows", true, "");
            PageSlide = c.Bind("Look", "PageSlide", true, "");
            // These HUD keys do not overlap with Enabled, Fps, Ping, Clock, Room, Battery and Mic
            // from Bind, so all ten are separate entries.
            HudStyle = c.Bind("HUD", "Style", 0, "");
            HudPos = c.Bind("HUD", "Position", 0, "");
            HudGraph = c.Bind("HUD", "Graph", false, "");
            AlertJoin = c.Bind("Alerts", "Join", true, "");
            AlertLeave = c.Bind("Alerts", "Leave", true, "");
            AlertModded = c.Bind("Alerts", "ModdedJoin", true, "");
            AlertTagged = c.Bind("Alerts", "Tagged", true, "");
            AlertFull = c.Bind("Alerts", "RoomFull", false, "");
            AlertSound = c.Bind("Alerts", "Sound", true, "");
            AlertAntiReport = c.Bind("Alerts", "AntiReport", true, "");
            // All four Tools flags default to false except ShaderFallback, which defaults to true.
            AutoRejoin = c.Bind("Tools", "AutoRejoin", false, "");
            MusicShuffle = c.Bind("Tools", "MusicShuffle", false, "");
            TourDone = c.Bind("Tools", "TourDone", false, "");
            FxFallback = c.Bind("Tools", "ShaderFallback", true, "Use the color layer when the game has post-processing off");
            BreakMinutes = c.Bind("Tools", "BreakReminderMinutes", 0, "");
            GoalMinutes = c.Bind("Tools", "DailyGoalMinutes", 0, "");
            MusicVol = c.Bind("Tools", "MusicVolume", 0.5f, "");
            Quick = c.Bind("Tools", "QuickPanel", "", "");
            AntiReportKeys = c.Bind("Tools", "AntiReportKeys", "", "Custom-property keys known to belong to anti-report mods. Separate with ;");
            Wishlist = c.Bind("Tools", "Wishlist", "", "");
            PlayDate = c.Bind("Tools", "PlaytimeDate", "", "");
            PlaySeconds = c.Bind("Tools", "PlaytimeSeconds", 0f, "");
            // This is the last step of the chain. An entry added to BindExtras is bound only
            // because Bind calls BindLookAndTools, which then calls this.
            BindExtras(c);
        }

        /// <summary>
        /// Binds the remaining groups: Pizzazz, Intro, Legal, ReShade, CheatCheck, Mods, Movement,
        /// Overpowered, Trainer, Comfort and Social, plus a few Look and Modes keys. It is private
        /// and reached only from BindLookAndTools, so File is already set when it runs.
        /// </summary>
        static void BindExtras(ConfigFile c)
        {
            Splash = c.Bind("Pizzazz", "SplashOnOpen", true, "");
            Parallax = c.Bind("Pizzazz", "Parallax", false, "");
            Shimmer = c.Bind("Pizzazz", "Shimmer", false, "");
            Bursts = c.Bind("Pizzazz", "ToggleBursts", false, "");
            Visualizer = c.Bind("Pizzazz", "MusicVisualizer", true, "");
            AutoTheme = c.Bind("Pizzazz", "AutoTheme", 0, "0 off, 1 by map, 2 by time of day");
            // The key is "SceneV2", and a saved value is found only under that exact key.
            IntroScene = c.Bind("Intro", "SceneV2", 0, "0 match preset, 1 Mt. Fuji, 2 alpine range, 3 Matterhorn, 4 desert mesas, 5 pine forest, 6 city skyline, 7 custom image (BepInEx/config/ElvomexIntro.png)");
            IntroStyle = c.Bind("Intro", "Style", 0, "0 snowcap, 1 silhouette, 2 shaded");
            IntroMood = c.Bind("Intro", "Sky", 0, "0 match preset, 1 theme colors, 2 night, 3 dusk, 4 dawn, 5 golden hour, 6 daylight, 7 neon, 8 aurora, 9 blood moon, 10 ocean, 11 toxic, 12 monochrome, 13 sakura");
            IntroSpeed = c.Bind("Intro", "Speed", 1, "0 slow, 1 normal, 2 fast");
            IntroStars = c.Bind("Intro", "Stars", true, "");
            IntroGlow = c.Bind("Intro", "Glow", true, "");
            // These two Look entries are added here rather than in BindLookAndTools. They still
            // land in the same Look section.
            GlassLive = c.Bind("Look", "LiquidGlassLive", true, "Liquid Glass preset: show the real world through the menu (costs a little performance)");
            GlassFrost = c.Bind("Look", "LiquidGlassFrost", 1, "0 clear, 1 frosted, 2 heavy frost");
            // TermsAccepted and TermsAcceptedOn are bound next to each other, but nothing in this
            // class writes to them.
            TermsAccepted = c.Bind("Legal", "Accepted", false, "Set when you accept the Terms of Service, Privacy Policy and disclaimer on first launch");
            TermsAcceptedOn = c.Bind("Legal", "AcceptedOn", "", "");
            Menu3D = c.Bind("Look", "Menu3D", true, "Solid 3D menu body with raised buttons");
            Depth3D = c.Bind("Look", "Depth3D", 1f, "How thick the 3D menu is");
            PalmLock = c.Bind("Modes", "PalmLock", true, "Classic: lock the menu to your palm so twisting your hand turns it round");
            // The ReShade section has its own Shadows key, which is separate from Look/Shadows
            // because the sections differ.
            RsOn = c.Bind("ReShade", "On", false, "");
            RsLite = c.Bind("ReShade", "LiteWithoutReShade", true, "In-game warmth / brightness / vignette when ReShade isn't installed");
            RsVibrance = c.Bind("ReShade", "Vibrance", 0.1f, "");
            RsSaturation = c.Bind("ReShade", "Saturation", 0f, "");
            RsContrast = c.Bind("ReShade", "Contrast", 0f, "");
            RsExposure = c.Bind("ReShade", "Exposure", 0f, "");
            RsGamma = c.Bind("ReShade", "Gamma", 1f, "");
            RsWarmth = c.Bind("ReShade", "Warmth", 0f, "");
            RsSharpen = c.Bind("ReShade", "Sharpen", 0.35f, "AMD CAS strength, 0 to 1");
            RsVignette = c.Bind("ReShade", "Vignette", 0f, "");
            RsLookName = c.Bind("ReShade", "Look", "Natural", "");
            RsBloom = c.Bind("ReShade", "Bloom", 0f, "qUINT Bloom strength");
            RsShadows = c.Bind("ReShade", "Shadows", 0f, "Lift (+) or crush (-) the dark parts");
            RsHighlights = c.Bind("ReShade", "Highlights", 0f, "Brighten (+) or pull back (-) the bright parts");
            RsDeband = c.Bind("ReShade", "Deband", true, "Smooths color banding in the sky");
            // Every CheatCheck flag defaults to true.
            AlertCheats = c.Bind("CheatCheck", "AlertCheats", true, "Pop-up when a cheat sign is spotted");
            CheckBehaviour = c.Bind("CheatCheck", "WatchMovement", true, "Look for fly, noclip, teleports, spinning");
            CheckCosmetics = c.Bind("CheatCheck", "CheckCosmetics", true, "Flag cosmetics a player doesn't own");
            CheckConsole = c.Bind("CheatCheck", "ConsoleMessages", true, "Notice Console menu messages (event 68)");
            ModTrails = c.Bind("Mods", "HandTrails", false, "");
            ModTrailLength = c.Bind("Mods", "TrailLength", 0.4f, "");
            ModSpeedLines = c.Bind("Mods", "SpeedLines", false, "");
            ModWeather = c.Bind("Mods", "Weather", 0, "0 off, 1 snow, 2 sakura, 3 fireflies, 4 embers, 5 rain");
            ModPrints = c.Bind("Mods", "Handprints", false, "");
            ModRings = c.Bind("Mods", "ImpactRings", false, "");
            ModDoodle = c.Bind("Mods", "AirDoodle", false, "");
            ModDoodleRainbow = c.Bind("Mods", "DoodleRainbow", true, "");
            ModBubbles = c.Bind("Mods", "BubbleWand", false, "");
            ModBall = c.Bind("Mods", "PocketBall", false, "");
            ModSpawnGravity = c.Bind("Mods", "SpawnGravity", true, "");
            ModSpawnSize = c.Bind("Mods", "SpawnSize", 1f, "");
            ModLaser = c.Bind("Mods", "LaserPointer", false, "");
            // Every movement toggle starts off; the values sit inside the ranges of the Mods tab's sliders.
            MoveWarned = c.Bind("Legal", "MovementNoticeAccepted", false, "Set when you accept the movement mods notice");
            // Every Movement on/off flag defaults to false. Each strength float is bound right
            // after its toggle.
            MoveFly = c.Bind("Movement", "Fly", false, "");
            MoveFlySpeed = c.Bind("Movement", "FlySpeed", 12f, "");
            MoveNoclip = c.Bind("Movement", "Noclip", false, "");
            MoveIron = c.Bind("Movement", "IronMonke", false, "");
            MoveIronPower = c.Bind("Movement", "IronMonkePower", 10f, "");
            MoveSpeed = c.Bind("Movement", "SpeedBoost", false, "");
            MoveSpeedMult = c.Bind("Movement", "SpeedMultiplier", 1.5f, "");
            MoveDash = c.Bind("Movement", "Dash", false, "");
            MoveDashPower = c.Bind("Movement", "DashPower", 12f, "");
            MoveStick = c.Bind("Movement", "JoystickWalk", false, "");
            MoveWalkSpeed = c.Bind("Movement", "WalkSpeed", 4f, "");
            MoveLowGrav = c.Bind("Movement", "LowGravity", false, "");
            MoveGravity = c.Bind("Movement", "Gravity", 0.3f, "Fraction of gravity kept");
            MoveLongArms = c.Bind("Movement", "LongArms", false, "");
            MoveArmScale = c.Bind("Movement", "ArmScale", 1.3f, "");
            MovePlatforms = c.Bind("Movement", "Platforms", false, "");
            MoveWallWalk = c.Bind("Movement", "WallWalk", false, "");
            MoveGrapple = c.Bind("Movement", "Grapple", false, "");
            MoveGrapplePull = c.Bind("Movement", "GrapplePull", 18f, "");
            OpTeleGun = c.Bind("Overpowered", "TeleportGun", false, "");
            OpAirJump = c.Bind("Overpowered", "AirJump", false, "");
            OpJumpPower = c.Bind("Overpowered", "JumpPower", 6f, "");
            OpRewind = c.Bind("Overpowered", "Rewind", false, "");
            OpHover = c.Bind("Overpowered", "Hover", false, "");
            OpJetpack = c.Bind("Overpowered", "Jetpack", false, "");
            OpJetPower = c.Bind("Overpowered", "JetpackPower", 20f, "");
            OpBlink = c.Bind("Overpowered", "Blink", false, "");
            OpBlinkDist = c.Bind("Overpowered", "BlinkDistance", 6f, "");
            OpSize = c.Bind("Overpowered", "SizeChanger", false, "");
            OpSizeScale = c.Bind("Overpowered", "SizeScale", 0.5f, "");
            // All three Trainer toggles start off. Records and Waypoints are strings that start
            // empty.
            Speedo = c.Bind("Trainer", "Speedometer", false, "");
            Ghost = c.Bind("Trainer", "GhostReplay", false, "");
            Metronome = c.Bind("Trainer", "ClimbMetronome", false, "");
            MetronomeBpm = c.Bind("Trainer", "MetronomeBpm", 120f, "");
            Records = c.Bind("Trainer", "Records", "", "");
            Waypoints = c.Bind("Trainer", "Waypoints", "", "");
            // Every Comfort flag defaults to false. VignetteStrength defaults to 0.6.
            ComfortVignette = c.Bind("Comfort", "Vignette", false, "");
            ComfortStrength = c.Bind("Comfort", "VignetteStrength", 0.6f, "");
            NightDimmer = c.Bind("Comfort", "NightDimmer", false, "");
            IdleMute = c.Bind("Comfort", "IdleAutoMute", false, "");
            ClapGesture = c.Bind("Comfort", "ClapGesture", false, "");
            WristWidgets = c.Bind("Comfort", "WristWidgets", false, "");
            // FriendAlerts, SmartAlerts, HoverCard and StatsOnCamOverlay default to true.
            // LoudnessGuard, VoiceBalancer and AutoCaptureMoments default to false.
            FriendAlerts = c.Bind("Social", "FriendAlerts", true, "");
            SmartAlerts = c.Bind("Social", "SmartAlerts", true, "");
            LoudGuard = c.Bind("Social", "LoudnessGuard", false, "");
            VoiceBalance = c.Bind("Social", "VoiceBalancer", false, "");
            AutoMoments = c.Bind("Social", "AutoCaptureMoments", false, "");
            HoverCard = c.Bind("Social", "HoverCard", true, "");
            CamStats = c.Bind("Social", "StatsOnCamOverlay", true, "");
            // The Social text entries that follow all start as empty strings.
            Achieved = c.Bind("Social", "Achievements", "", "");
            Showcase = c.Bind("Social", "Showcase", "", "");
            DailyDone = c.Bind("Social", "DailyDone", "", "");
            ColorPresets = c.Bind("Social", "ColorPresets", "", "");
            NamePresets = c.Bind("Social", "NamePresets", "", "");
            TaggedBy = c.Bind("Social", "TaggedBy", "", "");
        }
    }
}
