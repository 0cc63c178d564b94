// Stand-in for MonoMod (MonoMod.Cil and MonoMod.RuntimeDetour), the IL hooking library: a cursor that edits
// a method body made of real Mono.Cecil instructions, the instruction matchers, and IL hooks that put the
// edited body in force. The body is read afresh from the method's assembly file, every manipulator of the
// method runs on it in the order they were added, and Lib.Harmony swaps it in as a transpiler (net10.0
// build only). Written from the mod's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace MonoMod.Cil
{
    /// <summary>The body of one method while manipulators edit it.</summary>
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        internal ILContext(MethodDefinition method)
        {
            Method = method;
        }

        internal MethodDefinition Method { get; }

        internal MethodBody Body => Method.Body;

        internal Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;

        /// <summary>The instructions that stand for an emitted delegate, each with the delegate it invokes.</summary>
        internal Dictionary<Instruction, Delegate> Delegates { get; } = new Dictionary<Instruction, Delegate>();

        /// <summary>Lists the instructions, one a line, with offsets counted over the edited body.</summary>
        public override string ToString()
        {
            int offset = 0;
            foreach (Instruction instr in Instrs)
            {
                instr.Offset = offset;
                offset += instr.GetSize();
            }

            var text = new StringBuilder();
            text.AppendLine($"// {Method.FullName}");
            foreach (Instruction instr in Instrs)
            {
                text.AppendLine(instr.ToString());
            }

            return text.ToString();
        }
    }

    public enum MoveType
    {
        /// <summary>The cursor lands before the matched or given instruction.</summary>
        Before,

        /// <summary>The cursor lands after the matched or given instruction.</summary>
        After,
    }

    /// <summary>A position between two instructions of an <see cref="ILContext"/>, where instructions are inserted.</summary>
    public class ILCursor
    {
        /// <summary>Which side of the cursor the last match lies on; the next search in that direction skips it.</summary>
        private enum SearchTarget
        {
            None,
            Next,
            Prev,
        }

        private readonly ILContext context;

        /// <summary>The instruction right after the cursor; null at the end of the body.</summary>
        private Instruction next;

        private SearchTarget searchTarget;

        public ILCursor(ILContext context)
        {
            this.context = context;
            next = context.Instrs.Count > 0 ? context.Instrs[0] : null;
        }

        private Mono.Collections.Generic.Collection<Instruction> Instrs => context.Instrs;

        /// <summary>The index of the instruction after the cursor (the instruction count at the end).</summary>
        public int Index
        {
            get => next == null ? Instrs.Count : Instrs.IndexOf(next);
            set => MoveTo(value, SearchTarget.None);
        }

        /// <summary>The instruction before the cursor; null at the start.</summary>
        public Instruction Prev => Index == 0 ? null : Instrs[Index - 1];

        public ILCursor Goto(Instruction instr, MoveType moveType) => Goto(instr, moveType, false);

        /// <summary>Moves next to <paramref name="instr"/>; with <paramref name="setTarget"/> the next search
        /// in its direction skips it.</summary>
        public ILCursor Goto(Instruction instr, MoveType moveType, bool setTarget)
        {
            int index = Instrs.IndexOf(instr);
            if (moveType == MoveType.After)
            {
                MoveTo(index + 1, setTarget ? SearchTarget.Prev : SearchTarget.None);
            }
            else
            {
                MoveTo(index, setTarget ? SearchTarget.Next : SearchTarget.None);
            }

            return this;
        }

        /// <summary>Finds the first run of consecutive instructions after the cursor that the predicates accept,
        /// one predicate an instruction, and moves to it.</summary>
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            int start = searchTarget == SearchTarget.Next ? Index + 1 : Index;
            for (int i = start; i + predicates.Length <= Instrs.Count; i++)
            {
                if (Matches(i, predicates))
                {
                    GotoMatch(i, predicates.Length, moveType);
                    return true;
                }
            }

            return false;
        }

        /// <summary>As <see cref="TryGotoNext"/>, searching backwards from the cursor.</summary>
        public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            int start = searchTarget == SearchTarget.Prev ? Index - 2 : Index - 1;
            for (int i = Math.Min(start, Instrs.Count - predicates.Length); i >= 0; i--)
            {
                if (Matches(i, predicates))
                {
                    GotoMatch(i, predicates.Length, moveType);
                    return true;
                }
            }

            return false;
        }

        /// <summary>Inserts an instruction at the cursor; the cursor stays after it.</summary>
        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));

        /// <summary>Inserts an instruction with an int operand; for local and argument opcodes the int is the
        /// index of the local variable or parameter.</summary>
        public ILCursor Emit(OpCode opcode, int value) => Insert(context.Body.GetILProcessor().Create(opcode, value));

        /// <summary>Inserts a call of <paramref name="cb"/>: it takes its parameters from the stack (the first
        /// deepest) and pushes its return value, as a call would.</summary>
        public ILCursor EmitDelegate<T>(T cb) where T : Delegate
        {
            MethodReference invoke = context.Method.Module.ImportReference(typeof(T).GetMethod("Invoke"));
            Instruction call = Instruction.Create(OpCodes.Call, invoke);
            context.Delegates[call] = cb;
            return Insert(call);
        }

        /// <summary>Evaluates the predicates left to right and stops at the first that fails.</summary>
        private bool Matches(int start, Func<Instruction, bool>[] predicates)
        {
            for (int j = 0; j < predicates.Length; j++)
            {
                if (!predicates[j](Instrs[start + j]))
                {
                    return false;
                }
            }

            return true;
        }

        private void GotoMatch(int start, int length, MoveType moveType)
        {
            if (moveType == MoveType.After)
            {
                MoveTo(start + length, SearchTarget.Prev);
            }
            else
            {
                MoveTo(start, SearchTarget.Next);
            }
        }

        private void MoveTo(int index, SearchTarget target)
        {
            next = index < Instrs.Count ? Instrs[index] : null;
            searchTarget = target;
        }

        private ILCursor Insert(Instruction instr)
        {
            Instrs.Insert(Index, instr);
            searchTarget = SearchTarget.None;
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdsfld(this Instruction instr, Type type, string name)
            => instr.OpCode == OpCodes.Ldsfld && IsField(instr.Operand, type, name);

        public static bool MatchLdsfld<T>(this Instruction instr, string name) => instr.MatchLdsfld(typeof(T), name);

        public static bool MatchLdfld<T>(this Instruction instr, string name)
            => instr.OpCode == OpCodes.Ldfld && IsField(instr.Operand, typeof(T), name);

        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name)
            => instr.MatchCallOrCallvirt(typeof(T), name);

        public static bool MatchCallOrCallvirt(this Instruction instr, Type type, string name)
            => instr.MatchCallOrCallvirt(type.FullName, name);

        /// <summary>Matches a call or callvirt of any overload named <paramref name="name"/> declared on the type
        /// named <paramref name="typeFullName"/>.</summary>
        public static bool MatchCallOrCallvirt(this Instruction instr, string typeFullName, string name)
            => (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && IsMethod(instr.Operand, typeFullName, name);

        public static bool MatchCall<T>(this Instruction instr, string name)
            => instr.OpCode == OpCodes.Call && IsMethod(instr.Operand, typeof(T).FullName, name);

        public static bool MatchLdcR4(this Instruction instr, float value)
            => instr.OpCode == OpCodes.Ldc_R4 && (float)instr.Operand == value;

        /// <summary>Matches every form of loading an int constant.</summary>
        public static bool MatchLdcI4(this Instruction instr, int value)
        {
            OpCode op = instr.OpCode;
            if (op == OpCodes.Ldc_I4)
            {
                return (int)instr.Operand == value;
            }

            if (op == OpCodes.Ldc_I4_S)
            {
                return (sbyte)instr.Operand == value;
            }

            if (op == OpCodes.Ldc_I4_M1)
            {
                return value == -1;
            }

            return op.Code >= Code.Ldc_I4_0 && op.Code <= Code.Ldc_I4_8 && op.Code - Code.Ldc_I4_0 == value;
        }

        /// <summary>Matches ldarg.0 to ldarg.3 by their number, and ldarg / ldarg.s by the parameter's index,
        /// which does not count <c>this</c>.</summary>
        public static bool MatchLdarg(this Instruction instr, int value)
        {
            OpCode op = instr.OpCode;
            if (op.Code >= Code.Ldarg_0 && op.Code <= Code.Ldarg_3)
            {
                return op.Code - Code.Ldarg_0 == value;
            }

            return (op == OpCodes.Ldarg || op == OpCodes.Ldarg_S) && ((ParameterReference)instr.Operand).Index == value;
        }

        public static bool MatchAdd(this Instruction instr) => instr.OpCode == OpCodes.Add;

        public static bool MatchConvR4(this Instruction instr) => instr.OpCode == OpCodes.Conv_R4;

        /// <summary>Matches every form of storing a local; <paramref name="value"/> gets its index (0 on no match).</summary>
        public static bool MatchStloc(this Instruction instr, out int value)
            => LocalIndex(instr, Code.Stloc_0, Code.Stloc_3, OpCodes.Stloc, OpCodes.Stloc_S, out value);

        /// <summary>Matches every form of loading a local; <paramref name="value"/> gets its index (0 on no match).</summary>
        public static bool MatchLdloc(this Instruction instr, out int value)
            => LocalIndex(instr, Code.Ldloc_0, Code.Ldloc_3, OpCodes.Ldloc, OpCodes.Ldloc_S, out value);

        public static bool MatchLdloc(this Instruction instr, int value) => instr.MatchLdloc(out int index) && index == value;

        private static bool IsField(object operand, Type type, string name)
            => operand is FieldReference field && field.Name == name && field.DeclaringType.FullName == CecilName(type.FullName);

        private static bool IsMethod(object operand, string typeFullName, string name)
            => operand is MethodReference method && method.Name == name && method.DeclaringType.FullName == CecilName(typeFullName);

        /// <summary>Cecil writes nested types with '/' where reflection writes '+'.</summary>
        private static string CecilName(string typeFullName) => typeFullName.Replace('+', '/');

        private static bool LocalIndex(Instruction instr, Code first, Code last, OpCode longForm, OpCode shortForm, out int value)
        {
            OpCode op = instr.OpCode;
            if (op.Code >= first && op.Code <= last)
            {
                value = op.Code - first;
                return true;
            }

            if (op == longForm || op == shortForm)
            {
                value = ((VariableReference)instr.Operand).Index;
                return true;
            }

            value = 0;
            return false;
        }
    }
}

namespace MonoMod.RuntimeDetour
{
#if NET
    using HarmonyLib;
    using Mono.Cecil.Rocks;
    using Emit = System.Reflection.Emit;
#endif

    /// <summary>Puts a manipulator of one method in force from construction until disposed.</summary>
    public class ILHook : IDisposable
    {
        private readonly MethodBase method;
        private readonly ILContext.Manipulator manipulator;
        private bool applied;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            this.method = method;
            this.manipulator = manipulator;
            ILHooks.Add(method, manipulator);
            applied = true;
        }

        public void Dispose()
        {
            if (applied)
            {
                applied = false;
                ILHooks.Remove(method, manipulator);
            }
        }
    }

    /// <summary>
    /// The manipulators in force on each method, in the order they were added. On every change the method's
    /// body is read afresh from its assembly file, all its manipulators run on it in order, and the result
    /// replaces the running body; with none left the original runs again. The method must not be inlined into
    /// its callers, and its body must hold no exception blocks.
    /// </summary>
    internal static class ILHooks
    {
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators =
            new Dictionary<MethodBase, List<ILContext.Manipulator>>();

        /// <summary>Finds the method named <paramref name="name"/> declared on <paramref name="type"/>, whatever
        /// its access; the name must not be overloaded.</summary>
        internal static MethodBase Method(Type type, string name)
            => type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
               ?? throw new MissingMethodException(type.FullName, name);

        internal static void Add(MethodBase method, ILContext.Manipulator manipulator)
        {
            if (!manipulators.TryGetValue(method, out List<ILContext.Manipulator> list))
            {
                list = new List<ILContext.Manipulator>();
                manipulators[method] = list;
            }

            list.Add(manipulator);
            try
            {
                Apply(method, list);
            }
            catch
            {
                list.Remove(manipulator);
                throw;
            }
        }

        /// <summary>Removes the manipulator added last that equals <paramref name="manipulator"/>, if any.</summary>
        internal static void Remove(MethodBase method, ILContext.Manipulator manipulator)
        {
            if (!manipulators.TryGetValue(method, out List<ILContext.Manipulator> list))
            {
                return;
            }

            int index = list.LastIndexOf(manipulator);
            if (index < 0)
            {
                return;
            }

            list.RemoveAt(index);
            Apply(method, list);
        }

        /// <summary>Runs the manipulators in order on a fresh copy of the method's body.</summary>
        private static ILContext Manipulate(MethodBase method, List<ILContext.Manipulator> list)
        {
            var file = new MemoryStream(File.ReadAllBytes(method.Module.Assembly.Location));
            ModuleDefinition module = ModuleDefinition.ReadModule(file);
            var context = new ILContext((MethodDefinition)module.LookupToken(method.MetadataToken));
            foreach (ILContext.Manipulator manipulator in list)
            {
                manipulator(context);
            }

            return context;
        }

#if NET
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.ILHook");

        private static readonly MethodInfo transpiler =
            typeof(ILHooks).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>The edited bodies that the transpiler hands to Harmony, by method.</summary>
        private static readonly Dictionary<MethodBase, ILContext> bodies = new Dictionary<MethodBase, ILContext>();

        /// <summary>Reflection's opcodes by their value, which Cecil's opcodes share.</summary>
        private static readonly Dictionary<short, Emit.OpCode> opcodes = ReflectionOpCodes();

        private static void Apply(MethodBase method, List<ILContext.Manipulator> list)
        {
            ILContext context = list.Count > 0 ? Manipulate(method, list) : null;
            if (bodies.Remove(method))
            {
                harmony.Unpatch(method, transpiler);
            }

            if (context != null)
            {
                bodies[method] = context;
                harmony.Patch(method, transpiler: new HarmonyMethod(transpiler));
            }
        }

        /// <summary>Emits the edited body of <paramref name="original"/> in place of the original instructions
        /// that Harmony hands over.</summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, Emit.ILGenerator generator, MethodBase original)
        {
            ILContext context = bodies[original];
            MethodBody body = context.Body;
            body.SimplifyMacros();

            var operands = new OperandResolver(original, generator, body);
            var code = new List<CodeInstruction>();
            // Where each instruction starts in the emitted code; a delegate call takes two.
            var starts = new Dictionary<Instruction, int>();
            foreach (Instruction instr in body.Instructions)
            {
                starts[instr] = code.Count;
                if (context.Delegates.TryGetValue(instr, out Delegate cb))
                {
                    code.AddRange(EmittedDelegates.Call(cb));
                }
                else
                {
                    code.Add(new CodeInstruction(opcodes[instr.OpCode.Value], operands.Resolve(instr.Operand)));
                }
            }

            foreach (KeyValuePair<Instruction, Emit.Label> target in operands.Labels)
            {
                code[starts[target.Key]].labels.Add(target.Value);
            }

            return code;
        }

        private static Dictionary<short, Emit.OpCode> ReflectionOpCodes()
        {
            var map = new Dictionary<short, Emit.OpCode>();
            foreach (FieldInfo field in typeof(Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var opcode = (Emit.OpCode)field.GetValue(null);
                map[opcode.Value] = opcode;
            }

            return map;
        }

        /// <summary>Turns Cecil operands into what Harmony emits: members and types by their metadata token in
        /// the original's module, locals as locals of the new body, branch targets as labels.</summary>
        private class OperandResolver
        {
            private readonly Module module;
            private readonly Emit.ILGenerator generator;
            private readonly MethodBody body;
            private readonly Dictionary<VariableDefinition, Emit.LocalBuilder> locals =
                new Dictionary<VariableDefinition, Emit.LocalBuilder>();

            internal OperandResolver(MethodBase original, Emit.ILGenerator generator, MethodBody body)
            {
                module = original.Module;
                this.generator = generator;
                this.body = body;
                foreach (VariableDefinition variable in body.Variables)
                {
                    locals[variable] = generator.DeclareLocal(ResolveType(variable.VariableType), variable.IsPinned);
                }
            }

            /// <summary>The label of each instruction that a branch targets.</summary>
            internal Dictionary<Instruction, Emit.Label> Labels { get; } =
                new Dictionary<Instruction, Emit.Label>();

            /// <summary>Operands of simplified (long-form) instructions; an argument becomes its slot number.</summary>
            internal object Resolve(object operand)
            {
                switch (operand)
                {
                    case Instruction target:
                        return Label(target);
                    case VariableDefinition variable:
                        return locals[variable];
                    case ParameterDefinition parameter:
                        return (short)(parameter == body.ThisParameter ? 0 : parameter.Index + (body.Method.HasThis ? 1 : 0));
                    case FieldReference field:
                        return module.ResolveField(field.MetadataToken.ToInt32());
                    case MethodReference method:
                        return module.ResolveMethod(method.MetadataToken.ToInt32());
                    case TypeReference type:
                        return ResolveType(type);
                    default:
                        return operand;
                }
            }

            internal Type ResolveType(TypeReference type)
            {
                switch (type)
                {
                    case GenericInstanceType generic:
                        return ResolveType(generic.ElementType).MakeGenericType(generic.GenericArguments.Select(ResolveType).ToArray());
                    case ArrayType array:
                        return ResolveType(array.ElementType).MakeArrayType();
                }

                // Types written in signatures as element types (int, string, object...) may carry no token.
                return type.MetadataToken.RID != 0
                    ? module.ResolveType(type.MetadataToken.ToInt32())
                    : typeof(object).Assembly.GetType(type.FullName, throwOnError: true);
            }

            private Emit.Label Label(Instruction target)
            {
                if (!Labels.TryGetValue(target, out Emit.Label label))
                {
                    label = generator.DefineLabel();
                    Labels[target] = label;
                }

                return label;
            }
        }
#else
        private static void Apply(MethodBase method, List<ILContext.Manipulator> list)
            => throw new PlatformNotSupportedException("IL hooks are applied by the net10.0 build.");
#endif
    }
#if NET

    /// <summary>
    /// The delegates of edited bodies. A body calls one by pushing its number after the arguments and
    /// calling Invoke, which passes the arguments to the delegate, bound to its own target.
    /// </summary>
    public static class EmittedDelegates
    {
        private static readonly List<Delegate> delegates = new List<Delegate>();

        internal static CodeInstruction[] Call(Delegate cb)
        {
            MethodInfo signature = cb.GetType().GetMethod("Invoke");
            Type[] types = signature.GetParameters().Select(p => p.ParameterType).Append(signature.ReturnType).ToArray();
            MethodInfo invoke = typeof(EmittedDelegates).GetMethods()
                .Single(m => m.Name == nameof(Invoke) && m.GetGenericArguments().Length == types.Length)
                .MakeGenericMethod(types);
            delegates.Add(cb);
            return new[]
            {
                new CodeInstruction(Emit.OpCodes.Ldc_I4, delegates.Count - 1),
                new CodeInstruction(Emit.OpCodes.Call, invoke),
            };
        }

        public static TResult Invoke<T1, TResult>(T1 arg1, int index) => ((Func<T1, TResult>)delegates[index])(arg1);

        public static TResult Invoke<T1, T2, TResult>(T1 arg1, T2 arg2, int index) => ((Func<T1, T2, TResult>)delegates[index])(arg1, arg2);
    }
#endif
}
