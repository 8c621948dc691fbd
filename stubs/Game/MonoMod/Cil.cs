// Stand-in for MonoMod.Cil: an IL context over a Cecil copy of a method's body, a cursor that
// finds and edits instructions in it, and the pattern helpers the plug-in matches with. The edited
// body is turned back into the method's code by HookEndpointManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MonoMod.RuntimeDetour.HookGen;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil
{
    public enum MoveType
    {
        Before,
        After,
    }

    public sealed class ILLabel
    {
        public Instruction Target { get; set; }
    }

    public sealed class ILContext
    {
        public delegate void Manipulator(ILContext il);

        private readonly MethodBase original;
        // Members and types the hooks brought in, by the Cecil reference that stands for them.
        private readonly Dictionary<object, object> imported = new Dictionary<object, object>();
        private readonly Dictionary<VariableDefinition, Type> declared = new Dictionary<VariableDefinition, Type>();

        internal ILContext(MethodDefinition method, MethodBase original)
        {
            Method = method;
            this.original = original;
        }

        public MethodDefinition Method { get; }

        public Mono.Cecil.Cil.MethodBody Body => Method.Body;

        public ModuleDefinition Module => Method.Module;

        public Collection<Instruction> Instrs => Body.Instructions;

        public MethodReference Import(MethodBase method)
        {
            var reference = Module.ImportReference(method);
            imported[reference] = method;
            return reference;
        }

        public TypeReference Import(Type type)
        {
            var reference = Module.ImportReference(type);
            imported[reference] = type;
            return reference;
        }

        internal VariableDefinition DeclareVariable(Type type)
        {
            var variable = new VariableDefinition(Import(type));
            Body.Variables.Add(variable);
            declared[variable] = type;
            return variable;
        }

        private static readonly Emit.OpCode[] opCodes = typeof(Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (Emit.OpCode)f.GetValue(null)).ToArray();

        /// <summary>
        /// The edited body as Harmony emits it: op codes by value, branch targets as labels, every
        /// local declared afresh, operands resolved through the module's metadata or what the
        /// hooks imported.
        /// </summary>
        internal List<HarmonyLib.CodeInstruction> ToCodeInstructions(Emit.ILGenerator generator)
        {
            var labels = new Dictionary<Instruction, Emit.Label>();
            Emit.Label LabelOf(Instruction target)
            {
                if (!labels.TryGetValue(target, out var label))
                    labels[target] = label = generator.DefineLabel();
                return label;
            }
            var originalLocals = original.GetMethodBody().LocalVariables;
            var locals = Body.Variables.Select(v => generator.DeclareLocal(declared.TryGetValue(v, out var t) ? t : originalLocals[v.Index].LocalType)).ToArray();

            var code = new List<HarmonyLib.CodeInstruction>();
            foreach (var instruction in Instrs)
            {
                var opCode = opCodes.First(o => o.Value == instruction.OpCode.Value);
                // Edits can push a branch out of a short branch's reach.
                if (opCode.OperandType == Emit.OperandType.ShortInlineBrTarget)
                    opCode = opCodes.First(o => o.Name == opCode.Name.Substring(0, opCode.Name.Length - 2));
                object operand = instruction.Operand;
                // Every local is declared afresh, so the short forms name theirs too.
                if (instruction.OpCode.Code >= Code.Ldloc_0 && instruction.OpCode.Code <= Code.Stloc_3)
                {
                    int index = instruction.OpCode.Code - (instruction.OpCode.Code >= Code.Stloc_0 ? Code.Stloc_0 : Code.Ldloc_0);
                    opCode = instruction.OpCode.Code >= Code.Stloc_0 ? Emit.OpCodes.Stloc : Emit.OpCodes.Ldloc;
                    operand = Body.Variables[index];
                }
                operand = operand switch
                {
                    Instruction target => LabelOf(target),
                    ILLabel label => LabelOf(label.Target),
                    Instruction[] targets => targets.Select(LabelOf).ToArray(),
                    VariableDefinition variable => locals[variable.Index],
                    ParameterDefinition parameter when opCode.OperandType == Emit.OperandType.ShortInlineVar => (byte)parameter.Sequence,
                    ParameterDefinition parameter => (short)parameter.Sequence,
                    MemberReference member => Resolve(member),
                    var value => value,
                };
                code.Add(new HarmonyLib.CodeInstruction(opCode, operand));
            }
            foreach (var pair in labels)
                code[Instrs.IndexOf(pair.Key)].labels.Add(pair.Value);
            return code;
        }

        private object Resolve(MemberReference member)
        {
            if (imported.TryGetValue(member, out var found))
                return found;
            var module = original.Module;
            int token = member.MetadataToken.ToInt32();
            var typeArguments = original.DeclaringType.IsGenericType ? original.DeclaringType.GetGenericArguments() : null;
            var methodArguments = original.IsGenericMethod ? original.GetGenericArguments() : null;
            return member switch
            {
                MethodReference => module.ResolveMethod(token, typeArguments, methodArguments),
                FieldReference => module.ResolveField(token, typeArguments, methodArguments),
                _ => module.ResolveType(token, typeArguments, methodArguments),
            };
        }
    }

    public sealed class ILCursor
    {
        public ILCursor(ILContext context) => Context = context;

        public ILContext Context { get; }

        public int Index { get; set; }

        public Instruction Next => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;

        /// <summary>
        /// Searches from the cursor on for instructions that match the predicates one after
        /// another, and lands before the first of them, or after the last with MoveType.After.
        /// </summary>
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var instrs = Context.Instrs;
            // The search starts at Index itself, so after a match with MoveType.Before the same
            // call finds the same place again, while MonoMod's cursor remembers its last match and
            // starts one instruction further on.
            for (int i = Index; i + predicates.Length <= instrs.Count; i++)
            {
                int matched = 0;
                while (matched < predicates.Length && predicates[matched](instrs[i + matched]))
                    matched++;
                if (matched == predicates.Length)
                {
                    Index = moveType == MoveType.After ? i + matched : i;
                    return true;
                }
            }
            return false;
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public ILLabel DefineLabel() => new ILLabel();

        public void MarkLabel(ILLabel label) => label.Target = Next;

        public void Emit(OpCode opCode) => Insert(Instruction.Create(opCode));

        public void Emit(OpCode opCode, VariableDefinition variable) => Insert(Instruction.Create(opCode, variable));

        public void Emit(OpCode opCode, MethodReference method) => Insert(Instruction.Create(opCode, method));

        public void Emit(OpCode opCode, TypeReference type) => Insert(Instruction.Create(opCode, type));

        public void Emit(OpCode opCode, int value) => Insert(Instruction.Create(opCode, value));

        public void Emit(OpCode opCode, ILLabel label)
        {
            var instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = opCode;
            instruction.Operand = label;
            Insert(instruction);
        }

        /// <summary>
        /// Calls the delegate with the values on the stack: they go into new locals, the stored
        /// delegate is loaded, they are loaded back and its Invoke is called.
        /// </summary>
        public void EmitDelegate<T>(T cb) where T : Delegate
        {
            var invoke = typeof(T).GetMethod("Invoke");
            // Even a delegate with no target goes through new locals and the stored delegate here,
            // while MonoMod emits a direct call to such a static method.
            var locals = invoke.GetParameters().Select(p => Context.DeclareVariable(p.ParameterType)).ToArray();
            for (int i = locals.Length - 1; i >= 0; i--)
                Emit(OpCodes.Stloc, locals[i]);
            Emit(OpCodes.Ldc_I4, HookEndpointManager.StoreDelegate(cb));
            Emit(OpCodes.Call, Context.Import(typeof(HookEndpointManager).GetMethod(nameof(HookEndpointManager.StoredDelegate))));
            Emit(OpCodes.Castclass, Context.Import(typeof(T)));
            foreach (var local in locals)
                Emit(OpCodes.Ldloc, local);
            Emit(OpCodes.Callvirt, Context.Import(invoke));
        }

        // Inserts before Next and steps past what was inserted.
        private void Insert(Instruction instruction) => Context.Instrs.Insert(Index++, instruction);
    }

    public static class ILPatternMatchingExt
    {
        private static bool Is(TypeReference reference, Type type) => reference.FullName == type.FullName.Replace('+', '/');

        private static bool IsMethod(Instruction instr, OpCode opCode, Func<MethodReference, bool> match) =>
            instr.OpCode == opCode && instr.Operand is MethodReference method && match(method);

        public static bool MatchCall(this Instruction instr, out MethodReference value)
        {
            value = instr.OpCode == OpCodes.Call ? instr.Operand as MethodReference : null;
            return value != null;
        }

        public static bool MatchCallvirt(this Instruction instr, out MethodReference value)
        {
            value = instr.OpCode == OpCodes.Callvirt ? instr.Operand as MethodReference : null;
            return value != null;
        }

        public static bool MatchCall(this Instruction instr, string typeFullName, string name) =>
            IsMethod(instr, OpCodes.Call, m => m.DeclaringType.FullName == typeFullName && m.Name == name);

        public static bool MatchCall(this Instruction instr, Type type, string name) =>
            IsMethod(instr, OpCodes.Call, m => Is(m.DeclaringType, type) && m.Name == name);

        public static bool MatchCall<T>(this Instruction instr, string name) => instr.MatchCall(typeof(T), name);

        public static bool MatchCallvirt<T>(this Instruction instr, string name) =>
            IsMethod(instr, OpCodes.Callvirt, m => Is(m.DeclaringType, typeof(T)) && m.Name == name);

        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
            instr.MatchCall<T>(name) || instr.MatchCallvirt<T>(name);

        public static bool MatchCall(this Instruction instr, MethodBase method) =>
            IsMethod(instr, OpCodes.Call, m => Is(m.DeclaringType, method.DeclaringType) && m.Name == method.Name
                && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(method.GetParameters().Select(p => p.ParameterType.FullName)));

        public static bool MatchLdsfld(this Instruction instr, string typeFullName, string name) =>
            instr.OpCode == OpCodes.Ldsfld && instr.Operand is FieldReference field && field.DeclaringType.FullName == typeFullName && field.Name == name;

        public static bool MatchLdloc(this Instruction instr, out int value)
        {
            value = instr.OpCode.Code switch
            {
                Code.Ldloc_0 => 0,
                Code.Ldloc_1 => 1,
                Code.Ldloc_2 => 2,
                Code.Ldloc_3 => 3,
                Code.Ldloc or Code.Ldloc_S => ((VariableDefinition)instr.Operand).Index,
                _ => -1,
            };
            return value >= 0;
        }
    }
}
