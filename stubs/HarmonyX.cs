// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Type), which no registry serves: a C# 14 static extension
// of Lib.Harmony's Harmony that patches every method of the type, of any access, onto each target that its
// [HarmonyPatch] attributes name, as a prefix or a postfix. Lib.Harmony does the patching.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type)
            {
                var harmony = new Harmony(type.FullName);
                foreach (MethodInfo method in type.GetMethods(AccessTools.all))
                    foreach (HarmonyPatch patch in method.GetCustomAttributes<HarmonyPatch>())
                        harmony.Patch(AccessTools.Method(patch.info.declaringType, patch.info.methodName),
                            method.IsDefined(typeof(HarmonyPrefix)) ? new HarmonyMethod(method) : null,
                            method.IsDefined(typeof(HarmonyPostfix)) ? new HarmonyMethod(method) : null);
                return harmony;
            }
        }
    }
}
