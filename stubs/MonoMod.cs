// Replacement for MonoMod's HookGen hook call: a real detour of a void method, handed on to
// Lib.Harmony. Harmony is served for net10.0 alone, so the netstandard2.1 build, which the plug-in
// only compiles against, holds the signature.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
#if NET
using HarmonyLib;
#endif

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
#if NET
        static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");

        /// <summary>
        /// The outermost hook of each patched method, taking the instance (if any) and arguments.
        /// </summary>
        static readonly Dictionary<MethodBase, Action<object[]>> hooks = new Dictionary<MethodBase, Action<object[]>>();

        /// <summary>
        /// Set by the innermost orig, so the next entry into the patched method runs its own body.
        /// </summary>
        [ThreadStatic] static bool runOriginal;

        /// <summary>
        /// Each later call of method runs hook, whose orig (its first parameter) calls what was
        /// there before: the original, or the hook added before this one.
        /// </summary>
        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out Action<object[]> next))
            {
                next = args =>
                {
                    runOriginal = true;
                    method.Invoke(method.IsStatic ? null : args[0], method.IsStatic ? args : args.Skip(1).ToArray());
                };
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            Delegate orig = Forward(hook.Method.GetParameters()[0].ParameterType, next);
            hooks[method] = args => hook.DynamicInvoke(args.Prepend(orig).ToArray());
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (runOriginal)
            {
                runOriginal = false;
                return true;
            }
            hooks[__originalMethod](__originalMethod.IsStatic ? __args : __args.Prepend(__instance).ToArray());
            return false;
        }

        /// <summary>
        /// A delegate of the orig type that hands its arguments on to next.
        /// </summary>
        static Delegate Forward(Type origType, Action<object[]> next)
        {
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression args = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            return Expression.Lambda(origType, Expression.Invoke(Expression.Constant(next), args), parameters).Compile();
        }
#else
        public static void Add(MethodBase method, Delegate hook) => throw new PlatformNotSupportedException("Lib.Harmony runs on net10.0");
#endif
    }
}
