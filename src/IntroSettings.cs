using System.Collections.Generic;

namespace TorriFen
{
    /// <summary>The "Intro scene" page (Style › Pizzazz): the mountain backdrop, sky mood, drawing
    /// style and speed of the intro card, its stars and glow, and the custom image's status.</summary>
    public static class IntroSettings
    {
        public static Page Open() => new Page("Intro scene", () => new List<Item>
        {
            new HeaderItem("Scene"),
            new CycleItem("Mountains", MountainArt.Scenes, S.IntroScene),
            new CycleItem("Sky", MountainArt.Moods, S.IntroMood),
            new CycleItem("Style", MountainArt.Styles, S.IntroStyle),
            new CycleItem("Speed", MountainArt.Speeds, S.IntroSpeed),
            new ToggleItem("Stars", S.IntroStars),
            new ToggleItem("Glow", S.IntroGlow),
            new HeaderItem("Custom image"),
            new InfoItem("Custom image", () => MountainArt.CustomStatus),
            new InfoItem("", "Put ElvomexIntro.png in BepInEx/config and pick \"Custom image\""),
        }, false);
    }
}
