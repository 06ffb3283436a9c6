// Stand-in for MonoMod.RuntimeDetour: the hooks the plug-in installs, handed on to Lib.Harmony.
// A prefix calls the hook with an orig delegate that runs the original body, and skips the original.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        /// <summary>
        /// MonoMod's Hook applies on construction, but this stub hooks nothing until Apply is
        /// called.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply() => Detours.Add(from, to);
    }

    internal static class Detours
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, (Delegate hook, Delegate orig)> hooks = new Dictionary<MethodBase, (Delegate, Delegate)>();

        [ThreadStatic]
        private static MethodBase runningOriginal;

        internal static void Add(MethodBase method, Delegate hook)
        {
            Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            // A second hook on the same method replaces the first here, whereas MonoMod chains
            // them.
            hooks[method] = (hook, Orig(method, origType));
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Detours).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out var entry) && entry.hook.Equals(hook))
            {
                hooks.Remove(method);
                harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (runningOriginal == __originalMethod)
            {
                runningOriginal = null;
                return true;
            }
            var (hook, orig) = hooks[__originalMethod];
            IEnumerable<object> self = __originalMethod.IsStatic ? new object[0] : new[] { __instance };
            hook.DynamicInvoke(self.Prepend(orig).Concat(__args).ToArray());
            return false;
        }

        /// <summary>A delegate of the hook's orig type whose parameters, the instance first, go to the original body.</summary>
        private static Delegate Orig(MethodBase method, Type origType)
        {
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression instance = method.IsStatic ? (Expression)Expression.Constant(null) : Expression.Convert(parameters[0], typeof(object));
            Expression arguments = Expression.NewArrayInit(typeof(object), parameters.Skip(method.IsStatic ? 0 : 1).Select(p => Expression.Convert(p, typeof(object))));
            MethodInfo runOriginal = typeof(Detours).GetMethod(nameof(RunOriginal), BindingFlags.NonPublic | BindingFlags.Static);
            Expression body = Expression.Call(runOriginal, Expression.Constant(method, typeof(MethodBase)), instance, arguments);
            return Expression.Lambda(origType, body, parameters).Compile();
        }

        private static void RunOriginal(MethodBase method, object instance, object[] arguments)
        {
            runningOriginal = method;
            method.Invoke(instance, arguments);
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate) => Detours.Add(method, hookDelegate);

        public static void Remove(MethodBase method, Delegate hookDelegate) => Detours.Remove(method, hookDelegate);
    }
}
