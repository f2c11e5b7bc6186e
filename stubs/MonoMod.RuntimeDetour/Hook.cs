// Stand-in for the detour library MonoMod.RuntimeDetour: a plain replacement, not the library's code, with only
// the members the plugin calls. The detours themselves are done by Lib.Harmony: each hooked method gets one
// Harmony prefix that runs the method's hooks, the newest first. Hooks of methods that return nothing, which
// are all that the plugin hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
#if !NETSTANDARD2_0
using HarmonyLib;
#endif

namespace MonoMod.RuntimeDetour
{
    #region Hooks
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;
        private bool applied;

        /// <summary>
        /// The hook delegate takes orig, a delegate of the method's shape, then the method's
        /// arguments, the instance first.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply()
        {
            if (!applied)
                Detours.Add(from, to);
            applied = true;
        }
    }

    internal static class Detours
    {
#if NETSTANDARD2_0
        internal static void Add(MethodBase method, Delegate hook) => throw new PlatformNotSupportedException("The detours run on .NET, with Lib.Harmony");
        internal static void Remove(MethodBase method, Delegate hook) => throw new PlatformNotSupportedException("The detours run on .NET, with Lib.Harmony");
#else
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        // Set just before the original itself is called, so its prefix lets it run once.
        [ThreadStatic]
        private static MethodBase callingOriginal;

        internal static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                hooks[method] = chain = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Detours).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            chain.Add(hook);
        }

        /// <summary>
        /// Takes out the hook whose delegate equals the one given; without hooks the method runs
        /// as it did before them.
        /// </summary>
        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out List<Delegate> chain))
                chain.Remove(hook);
        }

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (callingOriginal == __originalMethod)
            {
                callingOriginal = null;
                return true;
            }
            List<Delegate> chain = hooks[__originalMethod];
            if (chain.Count == 0)
                return true;
            Call(__originalMethod, chain.ToArray(), chain.Count - 1, __instance, __args);
            return false;
        }

        // Runs hook number index of the chain, whose orig runs the next older one, or at the bottom
        // the original.
        private static void Call(MethodBase method, Delegate[] chain, int index, object instance, object[] args)
        {
            try
            {
                if (index < 0)
                {
                    callingOriginal = method;
                    method.Invoke(instance, args);
                    return;
                }
                Delegate hook = chain[index];
                Type origType = hook.Method.GetParameters()[0].ParameterType;
                ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                Action<object[]> next = all => Call(method, chain, index - 1, method.IsStatic ? null : all[0], all.Skip(method.IsStatic ? 0 : 1).ToArray());
                Delegate orig = Expression.Lambda(origType,
                    Expression.Invoke(Expression.Constant(next), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))))),
                    parameters).Compile();
                hook.DynamicInvoke(new object[] { orig }.Concat(method.IsStatic ? args : new[] { instance }.Concat(args)).ToArray());
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
#endif
    }
    #endregion Hooks
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate) => Detours.Add(method, hookDelegate);
        public static void Remove(MethodBase method, Delegate hookDelegate) => Detours.Remove(method, hookDelegate);
    }
}
