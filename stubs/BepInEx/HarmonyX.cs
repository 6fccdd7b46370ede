// Stand-in for BepInEx's HarmonyX (its 0Harmony): the one member src uses that Lib.Harmony 2.4.3 lacks.
using System.Linq;
using System.Runtime.Loader;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Lib.Harmony is shared by every peer's load context; only this peer's methods are unpatched.
        public static void UnpatchSelf(this Harmony harmony)
        {
            var peer = AssemblyLoadContext.GetLoadContext(typeof(HarmonyXExtensions).Assembly);
            foreach (var method in harmony.GetPatchedMethods().ToList())
                if (AssemblyLoadContext.GetLoadContext(method.DeclaringType.Assembly) == peer)
                    harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
        }
    }
}
