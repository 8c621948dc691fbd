// Stand-in for MonoMod.RuntimeDetour and its generated hook endpoints, built on Harmony:
// - an On hook puts a Harmony prefix on the game method that runs the chain of hooks, newest
//   outermost; the innermost orig calls the method past the prefix, without virtual dispatch;
// - an IL hook edits a Cecil copy of the method's body, and a Harmony transpiler makes the edited
//   body the one that runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// MonoMod's ILHook is IDisposable and can be undone. This one only registers the manipulator
    /// and keeps no handle to take it off again.
    /// </summary>
    public sealed class ILHook
    {
        public ILHook(MethodBase from, ILContext.Manipulator manipulator) =>
            HookGen.HookEndpointManager.Modify(from, manipulator);
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        private static readonly Dictionary<MethodBase, Func<object, object[], object>> chains = new Dictionary<MethodBase, Func<object, object[], object>>();
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators = new Dictionary<MethodBase, List<ILContext.Manipulator>>();
        private static readonly Dictionary<MethodBase, ILContext> contexts = new Dictionary<MethodBase, ILContext>();
        private static readonly List<Delegate> stored = new List<Delegate>();
        [ThreadStatic] private static MethodBase bypass;

        /// <summary>
        /// Looks a method up by name among the ones the type itself declares. A name with several
        /// overloads makes Type.GetMethod throw AmbiguousMatchException, and an inherited method
        /// isn't found. MonoMod's generated endpoints are bound to one exact method instead.
        /// </summary>
        public static MethodBase Find(Type type, string name) => type.GetMethod(name, All);

        public static void Add(Type type, string name, Delegate hook)
        {
            var method = Find(type, name);
            if (!hooks.TryGetValue(method, out var list))
            {
                hooks[method] = list = new List<Delegate>();
                string prefix = method is MethodInfo info && info.ReturnType != typeof(void) ? nameof(PrefixWithResult) : nameof(Prefix);
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(prefix, All)));
            }
            list.Add(hook);
            chains.Remove(method);
        }

        public static void Remove(Type type, string name, Delegate hook)
        {
            var method = Find(type, name);
            if (hooks.TryGetValue(method, out var list) && list.Remove(hook))
                chains.Remove(method);
        }

        public static void Modify(Type type, string name, Delegate manipulator) => Modify(Find(type, name), manipulator);

        public static void Modify(MethodBase method, Delegate manipulator)
        {
            if (!manipulators.TryGetValue(method, out var list))
                manipulators[method] = list = new List<ILContext.Manipulator>();
            list.Add((ILContext.Manipulator)manipulator);
            if (contexts.TryGetValue(method, out var context))
                ((ILContext.Manipulator)manipulator)(context);
            Repatch(method);
        }

        public static void Unmodify(Type type, string name, Delegate manipulator)
        {
            var method = Find(type, name);
            if (manipulators.TryGetValue(method, out var list) && list.Remove((ILContext.Manipulator)manipulator))
            {
                contexts.Remove(method);
                Repatch(method);
            }
        }

        /// <summary>Stand-in plumbing: EmitDelegate's delegates, loaded back by index.</summary>
        public static int StoreDelegate(Delegate cb)
        {
            stored.Add(cb);
            return stored.Count - 1;
        }

        public static Delegate StoredDelegate(int index) => stored[index];

        private static void Repatch(MethodBase method)
        {
            if (!contexts.ContainsKey(method))
            {
                // A fresh copy of the body, with every manipulator applied in order.
                var module = ModuleDefinition.ReadModule(method.Module.FullyQualifiedName);
                var context = contexts[method] = new ILContext((MethodDefinition)module.LookupToken(method.MetadataToken), method);
                foreach (var manipulator in manipulators[method])
                    manipulator(context);
            }
            harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Transpiler), All)));
        }

        // The edited body takes the place of the method's instructions.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod) =>
            contexts[__originalMethod].ToCodeInstructions(generator);

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod) =>
            !TryRunChain(__originalMethod, __instance, __args, out _);

        private static bool PrefixWithResult(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
        {
            if (!TryRunChain(__originalMethod, __instance, __args, out var result))
                return true;
            __result = result;
            return false;
        }

        private static bool TryRunChain(MethodBase method, object self, object[] args, out object result)
        {
            result = null;
            if (method.Equals(bypass))
            {
                // orig re-entered the method: run its body.
                bypass = null;
                return false;
            }
            if (!hooks.TryGetValue(method, out var list) || list.Count == 0)
                return false;
            if (!chains.TryGetValue(method, out var chain))
                chains[method] = chain = BuildChain(method, list);
            result = chain(self, args);
            return true;
        }

        private static Func<object, object[], object> BuildChain(MethodBase method, List<Delegate> list)
        {
            var origType = list[0].GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            var origInvoke = origType.GetMethod("Invoke");
            var types = origInvoke.GetParameters().Select(p => p.ParameterType).ToArray();

            // The method's own body, called without virtual dispatch so an override isn't run again.
            var direct = new DynamicMethod("orig_" + method.Name, origInvoke.ReturnType, types, typeof(HookEndpointManager).Module, true);
            var il = direct.GetILGenerator();
            for (short i = 0; i < types.Length; i++)
                il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Call, (MethodInfo)method);
            il.Emit(OpCodes.Ret);

            var parameters = types.Select(Expression.Parameter).ToArray();
            Delegate orig = Expression.Lambda(origType, Expression.Block(
                Expression.Assign(Expression.Field(null, typeof(HookEndpointManager).GetField(nameof(bypass), All)), Expression.Constant(method, typeof(MethodBase))),
                Expression.Invoke(Expression.Constant(direct.CreateDelegate(origType)), parameters)), parameters).Compile();
            foreach (var hook in list)
                orig = Expression.Lambda(origType, Expression.Invoke(Expression.Constant(hook), parameters.Prepend<Expression>(Expression.Constant(orig))), parameters).Compile();

            var self = Expression.Parameter(typeof(object));
            var args = Expression.Parameter(typeof(object[]));
            int offset = method.IsStatic ? 0 : 1;
            var call = Expression.Invoke(Expression.Constant(orig), types.Select((t, i) => Expression.Convert(
                i < offset ? self : Expression.ArrayIndex(args, Expression.Constant(i - offset)), t)));
            Expression body = origInvoke.ReturnType == typeof(void)
                ? Expression.Block(call, Expression.Constant(null))
                : Expression.Convert(call, typeof(object));
            return Expression.Lambda<Func<object, object[], object>>(body, self, args).Compile();
        }
    }
}
