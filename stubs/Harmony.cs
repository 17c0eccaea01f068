// Stand-in for BepInEx's Harmony build: its PatchAll(Type) hands on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyTypeExtensions
{
    public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
}
