// Stand-in for MonoMod and its hook generator's output: the On.* and IL.* hook endpoints of the
// stand-in game's methods, MonoMod.Cil's ILContext and ILCursor, and MonoMod.RuntimeDetour.
// Lib.Harmony does the patching (in the net10.0 build, the one that runs): an On hook adds a
// prefix that runs the hook chain, an IL hook a transpiler that hands the method's instructions,
// as Mono.Cecil instructions, to the manipulators.
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
#if NET
using HarmonyLib;
#endif
using Code = Mono.Cecil.Cil.Code;

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// Every hook of one stand-in method: the newest On hook runs first, its orig runs the next
    /// older one, and the last orig runs the method's own body.
    /// </summary>
    public static class HookEndpoint
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<MethodBase, List<Delegate>> Hooks = new();
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> Manipulators = new();

        // Set by the innermost orig just before it calls the method, and consumed by the prefix,
        // which then lets the method's own body run.
        [ThreadStatic] private static MethodBase RunBody;

        private static MethodBase Find(Type type, string name) =>
            name == "ctor" ? type.GetConstructors(All).Single() : type.GetMethod(name, All);

        public static void Add(Type type, string name, Delegate hook)
        {
            MethodBase method = Find(type, name);
            if (!Hooks.TryGetValue(method, out List<Delegate> hooks))
            {
                Hooks[method] = hooks = new List<Delegate>();
                bool returns = method is MethodInfo info && info.ReturnType != typeof(void);
                Patch(method, returns ? nameof(PrefixWithResult) : nameof(Prefix), null);
            }
            hooks.Add(hook);
        }

        public static void Remove(Type type, string name, Delegate hook)
        {
            if (Hooks.TryGetValue(Find(type, name), out List<Delegate> hooks))
                hooks.Remove(hook);
        }

        public static void Manipulate(Type type, string name, ILContext.Manipulator manipulator, bool add)
        {
            MethodBase method = Find(type, name);
            if (!Manipulators.TryGetValue(method, out List<ILContext.Manipulator> manipulators))
                Manipulators[method] = manipulators = new List<ILContext.Manipulator>();
            if (add)
                manipulators.Add(manipulator);
            else
                manipulators.Remove(manipulator);
            Patch(method, null, "Transpiler");
        }

#if NET
        private static readonly Harmony Harmony = new("stubs.hookgen");
        private static readonly MethodInfo CallClosure = typeof(CodeInstruction).GetMethod(nameof(CodeInstruction.CallClosure));

        private static void Patch(MethodBase method, string prefix, string transpiler)
        {
            if (prefix != null)
                Harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpoint).GetMethod(prefix, All)));
            if (transpiler != null)
            {
                // Patching again runs the transpiler again, over the method's original instructions.
                MethodInfo patch = typeof(HookEndpoint).GetMethod(transpiler, All);
                Harmony.Unpatch(method, patch);
                Harmony.Patch(method, transpiler: new HarmonyMethod(patch));
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var originals = new Dictionary<Instruction, CodeInstruction>();
            var il = new ILContext(instructions.Select(x =>
            {
                Instruction instr = Instruction.Create(Mono.Cecil.Cil.OpCodes.Nop);
                instr.OpCode = ILCursor.CecilOpCodes[x.opcode.Name];
                instr.Operand = x.operand;
                originals[instr] = x;
                return instr;
            }).ToList());

            foreach (ILContext.Manipulator manipulator in Manipulators[original].ToList())
                manipulator(il);

            // Instructions the manipulators kept carry their labels and blocks back.
            return il.Instrs.Select(x =>
            {
                CodeInstruction code = x.Operand is Delegate d
                    ? (CodeInstruction)CallClosure.MakeGenericMethod(d.GetType()).Invoke(null, new object[] { d })
                    : new CodeInstruction(ILCursor.ReflectionOpCodes[x.OpCode.Name], x.Operand);
                if (originals.TryGetValue(x, out CodeInstruction old))
                {
                    code.labels = old.labels;
                    code.blocks = old.blocks;
                }
                return code;
            }).ToList();
        }
#else
        private static void Patch(MethodBase method, string prefix, string transpiler) =>
            throw new PlatformNotSupportedException("Hooks run in the net10.0 build of the stand-ins.");
#endif

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return PrefixWithResult(__originalMethod, __instance, __args, ref result);
        }

        private static bool PrefixWithResult(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (RunBody == __originalMethod)
            {
                RunBody = null;
                return true;
            }
            __result = Call(__originalMethod, Hooks[__originalMethod].Count, __instance, __args);
            return false;
        }

        /// <summary>Runs hook number <paramref name="level"/> (counted from 1, oldest first), or the body at 0.</summary>
        private static object Call(MethodBase method, int level, object self, object[] args)
        {
            try
            {
                if (level == 0)
                {
                    RunBody = method;
                    return method.Invoke(self, args);
                }
                Delegate hook = Hooks[method][level - 1];
                Delegate orig = MakeOrig(hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType, method, level - 1);
                var hookArgs = new List<object> { orig };
                if (!method.IsStatic) hookArgs.Add(self);
                hookArgs.AddRange(args);
                return hook.DynamicInvoke(hookArgs.ToArray());
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static Delegate MakeOrig(Type origType, MethodBase method, int level)
        {
            MethodInfo invoke = origType.GetMethod("Invoke");
            ParameterExpression[] parameters = invoke.GetParameters().Select(x => Expression.Parameter(x.ParameterType, x.Name)).ToArray();
            IEnumerable<ParameterExpression> args = method.IsStatic ? parameters : parameters.Skip(1);
            Expression call = Expression.Call(typeof(HookEndpoint).GetMethod(nameof(Call), All),
                Expression.Constant(method, typeof(MethodBase)),
                Expression.Constant(level),
                method.IsStatic ? Expression.Constant(null) : Expression.Convert(parameters[0], typeof(object)),
                Expression.NewArrayInit(typeof(object), args.Select(x => Expression.Convert(x, typeof(object)))));
            Expression body = invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(origType, body, parameters).Compile();
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After
    }

    /// <summary>The instructions of one method while its IL hooks edit them.</summary>
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public readonly List<Instruction> Instrs;

        public ILContext(List<Instruction> instrs)
        {
            Instrs = instrs;
        }
    }

    public class ILCursor
    {
        internal static readonly Dictionary<string, Mono.Cecil.Cil.OpCode> CecilOpCodes = Named<Mono.Cecil.Cil.OpCode>(typeof(Mono.Cecil.Cil.OpCodes), x => x.Name);
        internal static readonly Dictionary<string, System.Reflection.Emit.OpCode> ReflectionOpCodes = Named<System.Reflection.Emit.OpCode>(typeof(System.Reflection.Emit.OpCodes), x => x.Name);

        public readonly ILContext Context;
        public int Index;

        public ILCursor(ILContext context)
        {
            Context = context;
        }

        private static Dictionary<string, T> Named<T>(Type type, Func<T, string> name) =>
            type.GetFields(BindingFlags.Public | BindingFlags.Static).Select(x => (T)x.GetValue(null)).ToDictionary(name);

        /// <summary>
        /// Finds, from the cursor on, the first place where the predicates match consecutive
        /// instructions, and moves before its first or after its last instruction.
        /// </summary>
        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            List<Instruction> instrs = Context.Instrs;
            for (int i = Index; i + predicates.Length <= instrs.Count; i++)
            {
                if (predicates.Select((match, j) => match(instrs[i + j])).All(x => x))
                {
                    Index = moveType == MoveType.After ? i + predicates.Length : i;
                    return this;
                }
            }
            throw new KeyNotFoundException("No matching IL instructions found");
        }

        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode) => Insert(Instruction.Create(opcode));

        public ILCursor Emit(Mono.Cecil.Cil.OpCode opcode, int operand) => Insert(Instruction.Create(opcode, operand));

        /// <summary>Emits a call of the delegate, which takes its arguments from the stack.</summary>
        public ILCursor EmitDelegate<T>(T cb) where T : Delegate
        {
            Instruction call = Instruction.Create(Mono.Cecil.Cil.OpCodes.Nop);
            call.OpCode = Mono.Cecil.Cil.OpCodes.Call;
            call.Operand = cb;
            return Insert(call);
        }

        private ILCursor Insert(Instruction instruction)
        {
            Context.Instrs.Insert(Index++, instruction);
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdcI4(this Instruction instr, int value) => instr.OpCode.Code switch
        {
            Code.Ldc_I4_M1 => value == -1,
            >= Code.Ldc_I4_0 and <= Code.Ldc_I4_8 => value == instr.OpCode.Code - Code.Ldc_I4_0,
            Code.Ldc_I4_S or Code.Ldc_I4 => value == Convert.ToInt32(instr.Operand),
            _ => false
        };

        public static bool MatchStfld<T>(this Instruction instr, string name) =>
            instr.OpCode.Code == Code.Stfld && instr.Operand is FieldInfo field && field.DeclaringType == typeof(T) && field.Name == name;

        public static bool MatchStloc(this Instruction instr, int index) => instr.OpCode.Code switch
        {
            >= Code.Stloc_0 and <= Code.Stloc_3 => index == instr.OpCode.Code - Code.Stloc_0,
            Code.Stloc_S or Code.Stloc => index == (instr.Operand is LocalVariableInfo local ? local.LocalIndex : Convert.ToInt32(instr.Operand)),
            _ => false
        };
    }
}

namespace On
{
    public static class RainWorld
    {
        public delegate void orig_OnModsInit(global::RainWorld self);
        public delegate void hook_OnModsInit(orig_OnModsInit orig, global::RainWorld self);
        public delegate void orig_Update(global::RainWorld self);
        public delegate void hook_Update(orig_Update orig, global::RainWorld self);

        public static event hook_OnModsInit OnModsInit
        {
            add => HookEndpoint.Add(typeof(global::RainWorld), nameof(OnModsInit), value);
            remove => HookEndpoint.Remove(typeof(global::RainWorld), nameof(OnModsInit), value);
        }

        public static event hook_Update Update
        {
            add => HookEndpoint.Add(typeof(global::RainWorld), nameof(Update), value);
            remove => HookEndpoint.Remove(typeof(global::RainWorld), nameof(Update), value);
        }
    }
}

namespace On.Menu.Remix
{
    using Container = global::Menu.Remix.ConfigContainer;
    using MenuTab = global::Menu.Remix.ConfigMenuTab;
    using ModList = global::Menu.Remix.MenuModList;
    using UIfocusable = global::Menu.Remix.MixedUI.UIfocusable;

    public static class ConfigContainer
    {
        public delegate void orig__ChangeActiveMod(int newIndex);
        public delegate void hook__ChangeActiveMod(orig__ChangeActiveMod orig, int newIndex);
        public delegate void orig__ChangeActiveTab(int newIndex);
        public delegate void hook__ChangeActiveTab(orig__ChangeActiveTab orig, int newIndex);

        public static event hook__ChangeActiveMod _ChangeActiveMod
        {
            add => HookEndpoint.Add(typeof(Container), nameof(_ChangeActiveMod), value);
            remove => HookEndpoint.Remove(typeof(Container), nameof(_ChangeActiveMod), value);
        }

        public static event hook__ChangeActiveTab _ChangeActiveTab
        {
            add => HookEndpoint.Add(typeof(Container), nameof(_ChangeActiveTab), value);
            remove => HookEndpoint.Remove(typeof(Container), nameof(_ChangeActiveTab), value);
        }
    }

    public static class ConfigMenuTab
    {
        public delegate void orig_ctor(MenuTab self);
        public delegate void hook_ctor(orig_ctor orig, MenuTab self);

        public static event hook_ctor ctor
        {
            add => HookEndpoint.Add(typeof(MenuTab), nameof(ctor), value);
            remove => HookEndpoint.Remove(typeof(MenuTab), nameof(ctor), value);
        }

        public static class ButtonManager
        {
            public delegate void orig_ctor(MenuTab.ButtonManager self, MenuTab tab);
            public delegate void hook_ctor(orig_ctor orig, MenuTab.ButtonManager self, MenuTab tab);
            public delegate void orig_Update(MenuTab.ButtonManager self);
            public delegate void hook_Update(orig_Update orig, MenuTab.ButtonManager self);
            public delegate void orig_SignalSave(MenuTab.ButtonManager self, UIfocusable trigger);
            public delegate void hook_SignalSave(orig_SignalSave orig, MenuTab.ButtonManager self, UIfocusable trigger);
            public delegate void orig_SignalRevert(MenuTab.ButtonManager self, UIfocusable trigger);
            public delegate void hook_SignalRevert(orig_SignalRevert orig, MenuTab.ButtonManager self, UIfocusable trigger);
            public delegate void orig_SignalBack(MenuTab.ButtonManager self, UIfocusable trigger);
            public delegate void hook_SignalBack(orig_SignalBack orig, MenuTab.ButtonManager self, UIfocusable trigger);

            public static event hook_ctor ctor
            {
                add => HookEndpoint.Add(typeof(MenuTab.ButtonManager), nameof(ctor), value);
                remove => HookEndpoint.Remove(typeof(MenuTab.ButtonManager), nameof(ctor), value);
            }

            public static event hook_Update Update
            {
                add => HookEndpoint.Add(typeof(MenuTab.ButtonManager), nameof(Update), value);
                remove => HookEndpoint.Remove(typeof(MenuTab.ButtonManager), nameof(Update), value);
            }

            public static event hook_SignalSave SignalSave
            {
                add => HookEndpoint.Add(typeof(MenuTab.ButtonManager), nameof(SignalSave), value);
                remove => HookEndpoint.Remove(typeof(MenuTab.ButtonManager), nameof(SignalSave), value);
            }

            public static event hook_SignalRevert SignalRevert
            {
                add => HookEndpoint.Add(typeof(MenuTab.ButtonManager), nameof(SignalRevert), value);
                remove => HookEndpoint.Remove(typeof(MenuTab.ButtonManager), nameof(SignalRevert), value);
            }

            public static event hook_SignalBack SignalBack
            {
                add => HookEndpoint.Add(typeof(MenuTab.ButtonManager), nameof(SignalBack), value);
                remove => HookEndpoint.Remove(typeof(MenuTab.ButtonManager), nameof(SignalBack), value);
            }
        }
    }

    public static class MenuModList
    {
        public delegate void orig_RefreshAllButtons(ModList self);
        public delegate void hook_RefreshAllButtons(orig_RefreshAllButtons orig, ModList self);

        public static event hook_RefreshAllButtons RefreshAllButtons
        {
            add => HookEndpoint.Add(typeof(ModList), nameof(RefreshAllButtons), value);
            remove => HookEndpoint.Remove(typeof(ModList), nameof(RefreshAllButtons), value);
        }

        public static class ModButton
        {
            public delegate void orig_UpdateColor(ModList.ModButton self);
            public delegate void hook_UpdateColor(orig_UpdateColor orig, ModList.ModButton self);
            public delegate void orig_Signal(ModList.ModButton self, UIfocusable trigger);
            public delegate void hook_Signal(orig_Signal orig, ModList.ModButton self, UIfocusable trigger);
            public delegate string orig_DisplayDescription(ModList.ModButton self);
            public delegate string hook_DisplayDescription(orig_DisplayDescription orig, ModList.ModButton self);

            public static event hook_UpdateColor UpdateColor
            {
                add => HookEndpoint.Add(typeof(ModList.ModButton), nameof(UpdateColor), value);
                remove => HookEndpoint.Remove(typeof(ModList.ModButton), nameof(UpdateColor), value);
            }

            public static event hook_Signal Signal
            {
                add => HookEndpoint.Add(typeof(ModList.ModButton), nameof(Signal), value);
                remove => HookEndpoint.Remove(typeof(ModList.ModButton), nameof(Signal), value);
            }

            public static event hook_DisplayDescription DisplayDescription
            {
                add => HookEndpoint.Add(typeof(ModList.ModButton), nameof(DisplayDescription), value);
                remove => HookEndpoint.Remove(typeof(ModList.ModButton), nameof(DisplayDescription), value);
            }
        }
    }
}

namespace IL.Menu.Remix
{
    using Stats = global::Menu.Remix.InternalOI_Stats;

    public static class InternalOI_Stats
    {
        public static event ILContext.Manipulator Initialize
        {
            add => HookEndpoint.Manipulate(typeof(Stats), nameof(Initialize), value, true);
            remove => HookEndpoint.Manipulate(typeof(Stats), nameof(Initialize), value, false);
        }

        public static event ILContext.Manipulator LoadIllustrations
        {
            add => HookEndpoint.Manipulate(typeof(Stats), nameof(LoadIllustrations), value, true);
            remove => HookEndpoint.Manipulate(typeof(Stats), nameof(LoadIllustrations), value, false);
        }
    }
}
