// Stand-in for the hooking library (MonoMod.Cil, MonoMod.RuntimeDetour): an ILHook patches a method through Harmony,
// handing its body to the manipulator as Mono.Cecil instructions and taking back what the manipulator left.
using System.Reflection;
using HarmonyLib;
using Mono.Cecil.Cil;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil {
	public enum MoveType { Before, AfterLabel }

	/// <summary>A method's body: Cecil opcodes, with the operands and branch labels that Harmony gave.</summary>
	public class ILContext {
		public delegate void Manipulator(ILContext il);

		private static readonly Dictionary<short, OpCode> CecilCodes = typeof(OpCodes).GetFields().Select(f => (OpCode) f.GetValue(null)!).ToDictionary(o => o.Value);
		private static readonly Dictionary<short, Emit.OpCode> EmitCodes = typeof(Emit.OpCodes).GetFields().Select(f => (Emit.OpCode) f.GetValue(null)!).ToDictionary(o => o.Value);
		internal readonly List<Instruction> Instrs = [];
		internal readonly Dictionary<Instruction, List<Emit.Label>> Labels = [];

		internal ILContext(IEnumerable<CodeInstruction> code) {
			foreach (CodeInstruction c in code) {
				Labels[New(CecilCodes[c.opcode.Value], c.operand, Instrs.Count)] = c.labels;
			}
		}

		internal Instruction New(OpCode opCode, object? operand, int at) {
			Instruction instr = Instruction.Create(OpCodes.Nop);
			instr.OpCode = opCode;
			instr.Operand = operand;
			Instrs.Insert(at, instr);
			return instr;
		}

		internal IEnumerable<CodeInstruction> ToHarmony() => Instrs.Select(i => new CodeInstruction(EmitCodes[i.OpCode.Value], i.Operand) { labels = Labels.GetValueOrDefault(i) ?? [] });
	}

	public class ILCursor(ILContext context) {
		public int Index;
		private bool afterLabel;

		/// <summary>Searches from Index for instructions that match the predicates in turn.</summary>
		public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
			for (int i = Index; i + predicates.Length <= context.Instrs.Count; i++) {
				if (predicates.Select((match, k) => match(context.Instrs[i + k])).All(matched => matched)) {
					Index = i;
					afterLabel = moveType == MoveType.AfterLabel;
					return true;
				}
			}

			return false;
		}

		/// <summary>Inserts at Index and steps past it. After AfterLabel, branches into the instruction at the cursor land on the first one emitted.</summary>
		public ILCursor Emit(OpCode opCode, object? operand = null) {
			Instruction at = context.Instrs[Index];
			context.Labels[context.New(opCode, operand, Index++)] = afterLabel && context.Labels.Remove(at, out var moved) ? moved : [];
			return this;
		}

		/// <summary>A static method's delegate: emitted as a call to that method.</summary>
		public ILCursor EmitDelegate<T>(T method) where T : Delegate => Emit(OpCodes.Call, method.Method);
	}

	public static class ILPatternMatchingExt {
		public static bool MatchRet(this Instruction instr) => instr.OpCode == OpCodes.Ret;
		public static bool MatchLdsfld<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Ldsfld && instr.Operand is FieldInfo field && field.DeclaringType == typeof(T) && field.Name == name;
	}
}

namespace MonoMod.RuntimeDetour {
	using MonoMod.Cil;

	public class ILHook : IDisposable {
		private static readonly Dictionary<MethodBase, ILContext.Manipulator> Manipulators = [];
		private readonly Harmony harmony = new("ILHook." + Guid.NewGuid());
		private readonly MethodBase method;

		public ILHook(MethodBase method, ILContext.Manipulator manipulator) {
			this.method = method;
			Manipulators[method] = manipulator;
			harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpile), BindingFlags.NonPublic | BindingFlags.Static)));
		}

		private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original) {
			var il = new ILContext(instructions);
			Manipulators[original](il);
			return il.ToHarmony();
		}

		public void Dispose() {
			harmony.UnpatchAll(harmony.Id);
			Manipulators.Remove(method);
		}
	}
}
