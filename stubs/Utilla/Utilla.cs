// Stand-in for Utilla (the modded-room helper mod): src only imports the namespace, so this holds just the mod's event class, empty.
namespace Utilla
{
    public static class Events { }
}
