/*
 * Builds one shared Opcode descriptor for every CIL instruction, plus two tables that turn an
 * opcode byte into its descriptor. The static constructor runs before any member is first used. It
 * assigns every public field, then fills the single-byte table, indexed by the instruction's
 * one-byte value, and the multi-byte table, indexed by the byte that follows 0xFE in two-byte
 * encodings. The one shared Unused descriptor fills each index that has no instruction. Both
 * public properties return the arrays built there, so every caller reads the same descriptor
 * objects and can compare them by reference.
 */
namespace JetBrains.Metadata.IL
{
    /// <summary>
    /// Holds only static state, so the whole process has exactly one descriptor object per
    /// instruction name. Nothing here can be instantiated, and no member reassigns the fields or
    /// tables after the static constructor has finished.
    /// </summary>
    public static class Opcodes
    {
        /// <summary>
        /// Every public field below is declared without an initializer and gets its value in the
        /// static constructor. C# runs that constructor before the first read of any static member,
        /// so a caller never sees one of these fields still null. The same object is also stored in
        /// the lookup tables, so a descriptor found by byte lookup is reference-equal to the named
        /// field; for example, the single-byte entry at index 0x58 is the very object held in Add.
        /// </summary>
        public static readonly Opcode Add;
        public static readonly Opcode Add_ovf;
        public static readonly Opcode Add_ovf_un;
        public static readonly Opcode And;
        public static readonly Opcode Arglist;
        public static readonly Opcode Beq;
        public static readonly Opcode Beq_s;
        public static readonly Opcode Bge;
        public static readonly Opcode Bge_s;
        public static readonly Opcode Bge_un;
        public static readonly Opcode Bge_un_s;
        public static readonly Opcode Bgt;
        public static readonly Opcode Bgt_s;
        public static readonly Opcode Bgt_un;
        public static readonly Opcode Bgt_un_s;
        public static readonly Opcode Ble;
        public static readonly Opcode Ble_s;
        public static readonly Opcode Ble_un;
        public static readonly Opcode Ble_un_s;
        public static readonly Opcode Blt;
        public static readonly Opcode Blt_s;
        public static readonly Opcode Blt_un;
        public static readonly Opcode Blt_un_s;
        public static readonly Opcode Bne_un;
        public static readonly Opcode Bne_un_s;
        public static readonly Opcode Box;
        public static readonly Opcode Br;
        public static readonly Opcode Br_s;
        public static readonly Opcode Break;
        public static readonly Opcode Brfalse;
        public static readonly Opcode Brfalse_s;
        public static readonly Opcode Brtrue;
        public static readonly Opcode Brtrue_s;
        public static readonly Opcode Call;
        public static readonly Opcode Calli;
        public static readonly Opcode Callvirt;
        public static readonly Opcode Castclass;
        public static readonly Opcode Ceq;
        public static readonly Opcode Cgt;
        public static readonly Opcode Cgt_un;
        public static readonly Opcode Ckfinite;
        public static readonly Opcode Clt;
        public static readonly Opcode Clt_un;
        public static readonly Opcode Constrained;
        public static readonly Opcode Conv_i;
        public static readonly Opcode Conv_i1;
        public static readonly Opcode Conv_i2;
        public static readonly Opcode Conv_i4;
        public static readonly Opcode Conv_i8;
        public static readonly Opcode Conv_ovf_i;
        public static readonly Opcode Conv_ovf_i_un;
        public static readonly Opcode Conv_ovf_i1;
        public static readonly Opcode Conv_ovf_i1_un;
        public static readonly Opcode Conv_ovf_i2;
        public static readonly Opcode Conv_ovf_i2_un;
        public static readonly Opcode Conv_ovf_i4;
        public static readonly Opcode Conv_ovf_i4_un;
        public static readonly Opcode Conv_ovf_i8;
        public static readonly Opcode Conv_ovf_i8_un;
        public static readonly Opcode Conv_ovf_u;
        public static readonly Opcode Conv_ovf_u_un;
        public static readonly Opcode Conv_ovf_u1;
        public static readonly Opcode Conv_ovf_u1_un;
        public static readonly Opcode Conv_ovf_u2;
        public static readonly Opcode Conv_ovf_u2_un;
        public static readonly Opcode Conv_ovf_u4;
        public static readonly Opcode Conv_ovf_u4_un;
        public static readonly Opcode Conv_ovf_u8;
        public static readonly Opcode Conv_ovf_u8_un;
        public static readonly Opcode Conv_r_un;
        public static readonly Opcode Conv_r4;
        public static readonly Opcode Conv_r8;
        public static readonly Opcode Conv_u;
        public static readonly Opcode Conv_u1;
        public static readonly Opcode Conv_u2;
        public static readonly Opcode Conv_u4;
        public static readonly Opcode Conv_u8;
        public static readonly Opcode Cpblk;
        public static readonly Opcode Cpobj;
        public static readonly Opcode Div;
        public static readonly Opcode Div_un;
        public static readonly Opcode Dup;
        public static readonly Opcode Endfilter;
        public static readonly Opcode Endfinally;
        public static readonly Opcode Initblk;
        public static readonly Opcode No;
        public static readonly Opcode Initobj;
        public static readonly Opcode Isinst;
        public static readonly Opcode Jmp;
        public static readonly Opcode Ldarg;
        public static readonly Opcode Ldarg_0;
        public static readonly Opcode Ldarg_1;
        public static readonly Opcode Ldarg_2;
        public static readonly Opcode Ldarg_3;
        public static readonly Opcode Ldarg_s;
        public static readonly Opcode Ldarga;
        public static readonly Opcode Ldarga_s;
        public static readonly Opcode Ldc_i4;
        public static readonly Opcode Ldc_i4_0;
        public static readonly Opcode Ldc_i4_1;
        public static readonly Opcode Ldc_i4_2;
        public static readonly Opcode Ldc_i4_3;
        public static readonly Opcode Ldc_i4_4;
        public static readonly Opcode Ldc_i4_5;
        public static readonly Opcode Ldc_i4_6;
        public static readonly Opcode Ldc_i4_7;
        public static readonly Opcode Ldc_i4_8;
        public static readonly Opcode Ldc_i4_m1;
        public static readonly Opcode Ldc_i4_s;
        public static readonly Opcode Ldc_i8;
        public static readonly Opcode Ldc_r4;
        public static readonly Opcode Ldc_r8;
        public static readonly Opcode Ldelem;
        public static readonly Opcode Ldelem_i;
        public static readonly Opcode Ldelem_i1;
        public static readonly Opcode Ldelem_i2;
        public static readonly Opcode Ldelem_i4;
        public static readonly Opcode Ldelem_i8;
        public static readonly Opcode Ldelem_r4;
        public static readonly Opcode Ldelem_r8;
        public static readonly Opcode Ldelem_ref;
        public static readonly Opcode Ldelem_u1;
        public static readonly Opcode Ldelem_u2;
        public static readonly Opcode Ldelem_u4;
        public static readonly Opcode Ldelema;
        public static readonly Opcode Ldfld;
        public static readonly Opcode Ldflda;
        public static readonly Opcode Ldftn;
        public static readonly Opcode Ldind_i;
        public static readonly Opcode Ldind_i1;
        public static readonly Opcode Ldind_i2;
        public static readonly Opcode Ldind_i4;
        public static readonly Opcode Ldind_i8;
        public static readonly Opcode Ldind_r4;
        public static readonly Opcode Ldind_r8;
        public static readonly Opcode Ldind_ref;
        public static readonly Opcode Ldind_u1;
        public static readonly Opcode Ldind_u2;
        public static readonly Opcode Ldind_u4;
        public static readonly Opcode Ldlen;
        public static readonly Opcode Ldloc;
        public static readonly Opcode Ldloc_0;
        public static readonly Opcode Ldloc_1;
        public static readonly Opcode Ldloc_2;
        public static readonly Opcode Ldloc_3;
        public static readonly Opcode Ldloc_s;
        public static readonly Opcode Ldloca;
        public static readonly Opcode Ldloca_s;
        public static readonly Opcode Ldnull;
        public static readonly Opcode Ldobj;
        public static readonly Opcode Ldsfld;
        public static readonly Opcode Ldsflda;
        public static readonly Opcode Ldstr;
        public static readonly Opcode Ldtoken;
        public static readonly Opcode Ldvirtftn;
        public static readonly Opcode Leave;
        public static readonly Opcode Leave_s;
        public static readonly Opcode Localloc;
        public static readonly Opcode Mkrefany;
        public static readonly Opcode Mul;
        public static readonly Opcode Mul_ovf;
        public static readonly Opcode Mul_ovf_un;
        public static readonly Opcode Neg;
        public static readonly Opcode Newarr;
        public static readonly Opcode Newobj;
        public static readonly Opcode Nop;
        public static readonly Opcode Not;
        public static readonly Opcode Or;
        public static readonly Opcode Pop;
        public static readonly Opcode Readonly;
        public static readonly Opcode Refanytype;
        public static readonly Opcode Refanyval;
        public static readonly Opcode Rem;
        public static readonly Opcode Rem_un;
        public static readonly Opcode Ret;
        public static readonly Opcode Rethrow;
        /// <summary>
        /// Lookup table for two-byte instructions, indexed by the byte that follows 0xFE. Only the
        /// static constructor writes it, and MultiByteOpcodes exposes it.
        /// </summary>
        private static readonly Opcode[] OurMultiByteOpcodes;
        /// <summary>
        /// Lookup table for one-byte instructions, indexed by the opcode byte itself. It is filled
        /// only after every descriptor exists, and SingleByteOpcodes exposes it.
        /// </summary>
        private static readonly Opcode[] OurSingleByteOpcodes;
        public static readonly Opcode Shl;
        public static readonly Opcode Shr;
        public static readonly Opcode Shr_un;
        public static readonly Opcode Sizeof;
        public static readonly Opcode Starg;
        public static readonly Opcode Starg_s;
        public static readonly Opcode Stelem;
        public static readonly Opcode Stelem_i;
        public static readonly Opcode Stelem_i1;
        public static readonly Opcode Stelem_i2;
        public static readonly Opcode Stelem_i4;
        public static readonly Opcode Stelem_i8;
        public static readonly Opcode Stelem_r4;
        public static readonly Opcode Stelem_r8;
        public static readonly Opcode Stelem_ref;
        public static readonly Opcode Stfld;
        public static readonly Opcode Stind_i;
        public static readonly Opcode Stind_i1;
        public static readonly Opcode Stind_i2;
        public static readonly Opcode Stind_i4;
        public static readonly Opcode Stind_i8;
        public static readonly Opcode Stind_r4;
        public static readonly Opcode Stind_r8;
        public static readonly Opcode Stind_ref;
        public static readonly Opcode Stloc;
        public static readonly Opcode Stloc_0;
        public static readonly Opcode Stloc_1;
        public static readonly Opcode Stloc_2;
        public static readonly Opcode Stloc_3;
        public static readonly Opcode Stloc_s;
        public static readonly Opcode Stobj;
        public static readonly Opcode Stsfld;
        public static readonly Opcode Sub;
        public static readonly Opcode Sub_ovf;
        public static readonly Opcode Sub_ovf_un;
        public static readonly Opcode Switch;
        public static readonly Opcode Tail;
        public static readonly Opcode Throw;
        public static readonly Opcode Unaligned;
        public static readonly Opcode Unbox;
        public static readonly Opcode Unbox_any;
        /// <summary>
        /// Shared placeholder descriptor. One instance of it occupies every table slot that has no
        /// instruction, so looking up an unassigned byte inside either table yields this object
        /// rather than null.
        /// </summary>
        public static readonly Opcode Unused;
        public static readonly Opcode Volatile;
        public static readonly Opcode Xor;

        /// <summary>
        /// Creates all descriptors first and only then builds the two arrays. The order matters
        /// because the array initializers read the static fields: a field not yet assigned at that
        /// point would put null into the table at its index. To add an instruction, create its
        /// descriptor above the arrays and put it at the array index equal to its byte value.
        /// Replace one Unused entry rather than inserting, so no later index shifts.
        /// </summary>
        static Opcodes()
        {
            // Each descriptor receives, in order: the mnemonic, the pop and push stack behaviours,
            // the operand kind, the OpcodeType category, a 1 or 2, the OpcodeValue, the
            // FlowControl, a flag and a signed number. For add the behaviours are pop two, push
            // one, and the last argument is -1. Across every row with fixed behaviours that number
            // equals pushes minus pops, here 1 - 2 = -1, so keep it in step when editing a row's
            // stack behaviour.
            Add = new Opcode("add", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Add, FlowControl.Next, false, -1);
            Add_ovf = new Opcode("add.ovf", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Add_ovf, FlowControl.Next, false, -1);
            Add_ovf_un = new Opcode("add.ovf.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Add_ovf_un, FlowControl.Next, false, -1);
            And = new Opcode("and", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.And, FlowControl.Next, false, -1);
            // arglist is the first row passing 2 as the sixth argument. That value 2 appears on
            // every descriptor placed in the multi-byte table and 1 on every descriptor placed
            // only in the single-byte table; Unused, which sits in both, carries 2. The last
            // argument here is 1, from popping nothing and pushing one handle.
            Arglist = new Opcode("arglist", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Arglist, FlowControl.Next, false, 1);
            // The compare-and-branch rows all share Pop1_pop1, Push0, ConditionalBranch, Macro and
            // -2, since two values are consumed and none produced. Each long form takes
            // BranchTarget, and its .s twin differs only in ShortBranchTarget and its OpcodeValue.
            // An edit to one row of such a pair therefore has a twin row to keep in step.
            Beq = new Opcode("beq", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Beq, FlowControl.ConditionalBranch, false, -2);
            Beq_s = new Opcode("beq.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Beq_s, FlowControl.ConditionalBranch, false, -2);
            Bge = new Opcode("bge", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bge, FlowControl.ConditionalBranch, false, -2);
            Bge_s = new Opcode("bge.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bge_s, FlowControl.ConditionalBranch, false, -2);
            Bge_un = new Opcode("bge.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bge_un, FlowControl.ConditionalBranch, false, -2);
            Bge_un_s = new Opcode("bge.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bge_un_s, FlowControl.ConditionalBranch, false, -2);
            Bgt = new Opcode("bgt", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bgt, FlowControl.ConditionalBranch, false, -2);
            Bgt_s = new Opcode("bgt.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bgt_s, FlowControl.ConditionalBranch, false, -2);
            Bgt_un = new Opcode("bgt.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bgt_un, FlowControl.ConditionalBranch, false, -2);
            Bgt_un_s = new Opcode("bgt.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bgt_un_s, FlowControl.ConditionalBranch, false, -2);
            Ble = new Opcode("ble", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Ble, FlowControl.ConditionalBranch, false, -2);
            Ble_s = new Opcode("ble.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Ble_s, FlowControl.ConditionalBranch, false, -2);
            Ble_un = new Opcode("ble.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Ble_un, FlowControl.ConditionalBranch, false, -2);
            Ble_un_s = new Opcode("ble.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Ble_un_s, FlowControl.ConditionalBranch, false, -2);
            Blt = new Opcode("blt", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Blt, FlowControl.ConditionalBranch, false, -2);
            Blt_s = new Opcode("blt.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Blt_s, FlowControl.ConditionalBranch, false, -2);
            Blt_un = new Opcode("blt.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Blt_un, FlowControl.ConditionalBranch, false, -2);
            Blt_un_s = new Opcode("blt.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Blt_un_s, FlowControl.ConditionalBranch, false, -2);
            Bne_un = new Opcode("bne.un", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bne_un, FlowControl.ConditionalBranch, false, -2);
            Bne_un_s = new Opcode("bne.un.s", StackBehavior.Pop1_pop1, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Bne_un_s, FlowControl.ConditionalBranch, false, -2);
            // box pops one value and pushes a reference, net 0. It carries a TypeToken operand
            // naming the value type to box, and its flow simply continues to the next instruction.
            Box = new Opcode("box", StackBehavior.Pop1, StackBehavior.Pushref, OperandType.TypeToken, OpcodeType.Primitive, 1, OpcodeValue.Box, FlowControl.Next, false, 0);
            // br is the first row whose ninth argument is true. Only br, br.s, leave, leave.s,
            // endfinally, endfilter, ret, throw and rethrow pass true, and in CIL each of these
            // sends control elsewhere instead of falling through to the next instruction. br is
            // Primitive with a four-byte target, while br.s below is Macro with a short target.
            Br = new Opcode("br", StackBehavior.Pop0, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Primitive, 1, OpcodeValue.Br, FlowControl.Branch, true, 0);
            Br_s = new Opcode("br.s", StackBehavior.Pop0, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Br_s, FlowControl.Branch, true, 0);
            // break has a FlowControl kind of its own, Break, rather than Next. That kind alone
            // tells it apart from plain instructions, since it takes no operand and leaves the
            // stack unchanged.
            Break = new Opcode("break", StackBehavior.Pop0, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Break, FlowControl.Break, false, 0);
            // brfalse and brtrue pop a single value (Popi) rather than two. That is why they pass
            // -1 instead of the -2 used by the compare branches, while keeping the same
            // ConditionalBranch flow and the same long and short operand split.
            Brfalse = new Opcode("brfalse", StackBehavior.Popi, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Primitive, 1, OpcodeValue.Brfalse, FlowControl.ConditionalBranch, false, -1);
            Brfalse_s = new Opcode("brfalse.s", StackBehavior.Popi, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Brfalse_s, FlowControl.ConditionalBranch, false, -1);
            Brtrue = new Opcode("brtrue", StackBehavior.Popi, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Primitive, 1, OpcodeValue.Brtrue, FlowControl.ConditionalBranch, false, -1);
            Brtrue_s = new Opcode("brtrue.s", StackBehavior.Popi, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Macro, 1, OpcodeValue.Brtrue_s, FlowControl.ConditionalBranch, false, -1);
            // call, calli and callvirt pop and push a number of values that only the callee
            // signature fixes, so their last argument is 0 rather than a derived count. calli
            // takes a SignatureToken where the others take a MethodToken. callvirt is filed as
            // ObjectModel, while call and calli are Primitive; all three use Call flow.
            Call = new Opcode("call", StackBehavior.Varpop, StackBehavior.Varpush, OperandType.MethodToken, OpcodeType.Primitive, 1, OpcodeValue.Call, FlowControl.Call, false, 0);
            Calli = new Opcode("calli", StackBehavior.Varpop, StackBehavior.Varpush, OperandType.SignatureToken, OpcodeType.Primitive, 1, OpcodeValue.Calli, FlowControl.Call, false, 0);
            Callvirt = new Opcode("callvirt", StackBehavior.Varpop, StackBehavior.Varpush, OperandType.MethodToken, OpcodeType.ObjectModel, 1, OpcodeValue.Callvirt, FlowControl.Call, false, 0);
            // castclass pops a reference and pushes a reference, net 0, with a TypeToken naming
            // the target type. It is grouped under ObjectModel with the other type-checking
            // instructions.
            Castclass = new Opcode("castclass", StackBehavior.Popref, StackBehavior.Pushref, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Castclass, FlowControl.Next, false, 0);
            // ceq, cgt, cgt.un, clt and clt.un compare two values and push an integer result, so
            // they pass Pushi and -1. Their marker 2 matches their place in the multi-byte table,
            // at indexes 1 to 5.
            Ceq = new Opcode("ceq", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Ceq, FlowControl.Next, false, -1);
            Cgt = new Opcode("cgt", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Cgt, FlowControl.Next, false, -1);
            Cgt_un = new Opcode("cgt.un", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Cgt_un, FlowControl.Next, false, -1);
            // ckfinite pops one value and pushes a floating result (Pushr8), net 0, with no
            // operand.
            Ckfinite = new Opcode("ckfinite", StackBehavior.Pop1, StackBehavior.Pushr8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ckfinite, FlowControl.Next, false, 0);
            Clt = new Opcode("clt", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Clt, FlowControl.Next, false, -1);
            Clt_un = new Opcode("clt.un", StackBehavior.Pop1_pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Clt_un, FlowControl.Next, false, -1);
            // constrained. is one of six Prefix rows, together with no., readonly., tail.,
            // unaligned. and volatile. Each uses FlowControl.Meta, marker 2 and a stack change of
            // 0, because in CIL a prefix only modifies the instruction that follows it. This one
            // carries a TypeToken operand, the type the following call is constrained to.
            Constrained = new Opcode("constrained.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.TypeToken, OpcodeType.Prefix, 2, OpcodeValue.Constrained, FlowControl.Meta, false, 0);
            // The conversion rows pop one value and push one, net 0. The push behaviour follows
            // the result width: Pushi for integer targets of up to four bytes and native size,
            // Pushi8 for the eight-byte targets, and Pushr4 or Pushr8 for floating results. The
            // ovf and un variants differ from their plain forms only in mnemonic and OpcodeValue.
            Conv_i = new Opcode("conv.i", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_i, FlowControl.Next, false, 0);
            Conv_i1 = new Opcode("conv.i1", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_i1, FlowControl.Next, false, 0);
            Conv_i2 = new Opcode("conv.i2", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_i2, FlowControl.Next, false, 0);
            Conv_i4 = new Opcode("conv.i4", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_i4, FlowControl.Next, false, 0);
            Conv_i8 = new Opcode("conv.i8", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_i8, FlowControl.Next, false, 0);
            Conv_ovf_i = new Opcode("conv.ovf.i", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i, FlowControl.Next, false, 0);
            Conv_ovf_i_un = new Opcode("conv.ovf.i.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i_un, FlowControl.Next, false, 0);
            Conv_ovf_i1 = new Opcode("conv.ovf.i1", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i1, FlowControl.Next, false, 0);
            Conv_ovf_i1_un = new Opcode("conv.ovf.i1.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i1_un, FlowControl.Next, false, 0);
            Conv_ovf_i2 = new Opcode("conv.ovf.i2", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i2, FlowControl.Next, false, 0);
            Conv_ovf_i2_un = new Opcode("conv.ovf.i2.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i2_un, FlowControl.Next, false, 0);
            Conv_ovf_i4 = new Opcode("conv.ovf.i4", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i4, FlowControl.Next, false, 0);
            Conv_ovf_i4_un = new Opcode("conv.ovf.i4.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i4_un, FlowControl.Next, false, 0);
            Conv_ovf_i8 = new Opcode("conv.ovf.i8", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i8, FlowControl.Next, false, 0);
            Conv_ovf_i8_un = new Opcode("conv.ovf.i8.un", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_i8_un, FlowControl.Next, false, 0);
            Conv_ovf_u = new Opcode("conv.ovf.u", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u, FlowControl.Next, false, 0);
            Conv_ovf_u_un = new Opcode("conv.ovf.u.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u_un, FlowControl.Next, false, 0);
            Conv_ovf_u1 = new Opcode("conv.ovf.u1", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u1, FlowControl.Next, false, 0);
            Conv_ovf_u1_un = new Opcode("conv.ovf.u1.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u1_un, FlowControl.Next, false, 0);
            Conv_ovf_u2 = new Opcode("conv.ovf.u2", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u2, FlowControl.Next, false, 0);
            Conv_ovf_u2_un = new Opcode("conv.ovf.u2.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u2_un, FlowControl.Next, false, 0);
            Conv_ovf_u4 = new Opcode("conv.ovf.u4", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u4, FlowControl.Next, false, 0);
            Conv_ovf_u4_un = new Opcode("conv.ovf.u4.un", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u4_un, FlowControl.Next, false, 0);
            Conv_ovf_u8 = new Opcode("conv.ovf.u8", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u8, FlowControl.Next, false, 0);
            Conv_ovf_u8_un = new Opcode("conv.ovf.u8.un", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_ovf_u8_un, FlowControl.Next, false, 0);
            // conv.r.un pushes an eight-byte floating value (Pushr8), the same as conv.r8, rather
            // than a four-byte one.
            Conv_r_un = new Opcode("conv.r.un", StackBehavior.Pop1, StackBehavior.Pushr8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_r_un, FlowControl.Next, false, 0);
            Conv_r4 = new Opcode("conv.r4", StackBehavior.Pop1, StackBehavior.Pushr4, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_r4, FlowControl.Next, false, 0);
            Conv_r8 = new Opcode("conv.r8", StackBehavior.Pop1, StackBehavior.Pushr8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_r8, FlowControl.Next, false, 0);
            Conv_u = new Opcode("conv.u", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_u, FlowControl.Next, false, 0);
            Conv_u1 = new Opcode("conv.u1", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_u1, FlowControl.Next, false, 0);
            Conv_u2 = new Opcode("conv.u2", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_u2, FlowControl.Next, false, 0);
            Conv_u4 = new Opcode("conv.u4", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_u4, FlowControl.Next, false, 0);
            Conv_u8 = new Opcode("conv.u8", StackBehavior.Pop1, StackBehavior.Pushi8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Conv_u8, FlowControl.Next, false, 0);
            // cpblk pops three values and pushes none, so it passes Popi_popi_popi and -3. initblk
            // further down has the same shape and marker 2.
            Cpblk = new Opcode("cpblk", StackBehavior.Popi_popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Cpblk, FlowControl.Next, false, -3);
            // cpobj pops two addresses (Popi_popi) and pushes nothing, -2, with a TypeToken naming
            // the copied type.
            Cpobj = new Opcode("cpobj", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Cpobj, FlowControl.Next, false, -2);
            Div = new Opcode("div", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Div, FlowControl.Next, false, -1);
            Div_un = new Opcode("div.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Div_un, FlowControl.Next, false, -1);
            // dup is the only row with Push1_push1: it pops one value and pushes two copies of it,
            // net +1.
            Dup = new Opcode("dup", StackBehavior.Pop1, StackBehavior.Push1_push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Dup, FlowControl.Next, false, 1);
            // endfilter and endfinally are both classed as Return flow and pass true for the flag.
            // endfilter also pops the filter's integer result, giving -1, while endfinally leaves
            // the stack unchanged and is a one-byte instruction.
            Endfilter = new Opcode("endfilter", StackBehavior.Popi, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Endfilter, FlowControl.Return, true, -1);
            Endfinally = new Opcode("endfinally", StackBehavior.Pop0, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Endfinally, FlowControl.Return, true, 0);
            Initblk = new Opcode("initblk", StackBehavior.Popi_popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Initblk, FlowControl.Next, false, -3);
            // no. takes a one-byte operand, passed as OperandType.SByte. That is the same kind
            // used by ldc.i4.s and unaligned.
            No = new Opcode("no.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.SByte, OpcodeType.Prefix, 2, OpcodeValue.No, FlowControl.Meta, false, 0);
            // initobj pops an address and pushes nothing, -1, with a TypeToken naming the type to
            // initialise. Its marker 2 matches its slot 0x15 in the multi-byte table.
            Initobj = new Opcode("initobj", StackBehavior.Popi, StackBehavior.Push0, OperandType.TypeToken, OpcodeType.ObjectModel, 2, OpcodeValue.Initobj, FlowControl.Next, false, -1);
            // isinst pops a reference and pushes one result, net 0, with a TypeToken naming the
            // type tested against.
            Isinst = new Opcode("isinst", StackBehavior.Popref, StackBehavior.Pushi, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Isinst, FlowControl.Next, false, 0);
            // jmp takes a MethodToken, is classed as Return flow and records no stack change.
            Jmp = new Opcode("jmp", StackBehavior.Pop0, StackBehavior.Push0, OperandType.MethodToken, OpcodeType.Primitive, 1, OpcodeValue.Jmp, FlowControl.Return, false, 0);
            // The two-byte ldarg takes a VariableIndex operand and marker 2. ldarg.s below is a
            // one-byte Macro with ShortVariableIndex, and ldarg.0 to ldarg.3 take no operand at
            // all; every one of them pushes one value, +1. The same long, short and fixed-index
            // layout repeats for ldloc and stloc, and ldarga, ldloca and starg have long and short
            // forms only.
            Ldarg = new Opcode("ldarg", StackBehavior.Pop0, StackBehavior.Push1, OperandType.VariableIndex, OpcodeType.Primitive, 2, OpcodeValue.Ldarg, FlowControl.Next, false, 1);
            Ldarg_0 = new Opcode("ldarg.0", StackBehavior.Pop0, StackBehavior.Push1, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldarg_0, FlowControl.Next, false, 1);
            Ldarg_1 = new Opcode("ldarg.1", StackBehavior.Pop0, StackBehavior.Push1, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldarg_1, FlowControl.Next, false, 1);
            Ldarg_2 = new Opcode("ldarg.2", StackBehavior.Pop0, StackBehavior.Push1, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldarg_2, FlowControl.Next, false, 1);
            Ldarg_3 = new Opcode("ldarg.3", StackBehavior.Pop0, StackBehavior.Push1, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldarg_3, FlowControl.Next, false, 1);
            Ldarg_s = new Opcode("ldarg.s", StackBehavior.Pop0, StackBehavior.Push1, OperandType.ShortVariableIndex, OpcodeType.Macro, 1, OpcodeValue.Ldarg_s, FlowControl.Next, false, 1);
            Ldarga = new Opcode("ldarga", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.VariableIndex, OpcodeType.Primitive, 2, OpcodeValue.Ldarga, FlowControl.Next, false, 1);
            Ldarga_s = new Opcode("ldarga.s", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.ShortVariableIndex, OpcodeType.Macro, 1, OpcodeValue.Ldarga_s, FlowControl.Next, false, 1);
            // ldc.i4 passes marker 1, the same as operand-free one-byte instructions, even though
            // it carries a four-byte Int32 operand, so the marker does not grow with operand size.
            // ldc.i8, ldc.r4 and ldc.r8 likewise pair Int64, Single and Double operands with
            // Pushi8, Pushr4 and Pushr8.
            Ldc_i4 = new Opcode("ldc.i4", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.Int32, OpcodeType.Primitive, 1, OpcodeValue.Ldc_i4, FlowControl.Next, false, 1);
            // ldc.i4.0 to ldc.i4.8 and ldc.i4.m1 are operand-free Macro rows. The pushed constant
            // shows only in the mnemonic and OpcodeValue; no other argument of the descriptor
            // holds the number.
            Ldc_i4_0 = new Opcode("ldc.i4.0", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_0, FlowControl.Next, false, 1);
            Ldc_i4_1 = new Opcode("ldc.i4.1", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_1, FlowControl.Next, false, 1);
            Ldc_i4_2 = new Opcode("ldc.i4.2", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_2, FlowControl.Next, false, 1);
            Ldc_i4_3 = new Opcode("ldc.i4.3", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_3, FlowControl.Next, false, 1);
            Ldc_i4_4 = new Opcode("ldc.i4.4", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_4, FlowControl.Next, false, 1);
            Ldc_i4_5 = new Opcode("ldc.i4.5", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_5, FlowControl.Next, false, 1);
            Ldc_i4_6 = new Opcode("ldc.i4.6", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_6, FlowControl.Next, false, 1);
            Ldc_i4_7 = new Opcode("ldc.i4.7", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_7, FlowControl.Next, false, 1);
            Ldc_i4_8 = new Opcode("ldc.i4.8", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_8, FlowControl.Next, false, 1);
            Ldc_i4_m1 = new Opcode("ldc.i4.m1", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_m1, FlowControl.Next, false, 1);
            // ldc.i4.s is the short Macro form, with a one-byte SByte operand in place of the
            // Int32 taken by ldc.i4.
            Ldc_i4_s = new Opcode("ldc.i4.s", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.SByte, OpcodeType.Macro, 1, OpcodeValue.Ldc_i4_s, FlowControl.Next, false, 1);
            Ldc_i8 = new Opcode("ldc.i8", StackBehavior.Pop0, StackBehavior.Pushi8, OperandType.Int64, OpcodeType.Primitive, 1, OpcodeValue.Ldc_i8, FlowControl.Next, false, 1);
            Ldc_r4 = new Opcode("ldc.r4", StackBehavior.Pop0, StackBehavior.Pushr4, OperandType.Single, OpcodeType.Primitive, 1, OpcodeValue.Ldc_r4, FlowControl.Next, false, 1);
            Ldc_r8 = new Opcode("ldc.r8", StackBehavior.Pop0, StackBehavior.Pushr8, OperandType.Double, OpcodeType.Primitive, 1, OpcodeValue.Ldc_r8, FlowControl.Next, false, 1);
            // The ldelem family pops an array reference and an index (Popref_popi) and pushes the
            // element, net -1. The typed forms take no operand and carry the element kind in their
            // name and push behaviour. ldelem and ldelema instead carry a TypeToken for the
            // element type.
            Ldelem = new Opcode("ldelem", StackBehavior.Popref_popi, StackBehavior.Push1, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem, FlowControl.Next, false, -1);
            Ldelem_i = new Opcode("ldelem.i", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_i, FlowControl.Next, false, -1);
            Ldelem_i1 = new Opcode("ldelem.i1", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_i1, FlowControl.Next, false, -1);
            Ldelem_i2 = new Opcode("ldelem.i2", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_i2, FlowControl.Next, false, -1);
            Ldelem_i4 = new Opcode("ldelem.i4", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_i4, FlowControl.Next, false, -1);
            Ldelem_i8 = new Opcode("ldelem.i8", StackBehavior.Popref_popi, StackBehavior.Pushi8, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_i8, FlowControl.Next, false, -1);
            Ldelem_r4 = new Opcode("ldelem.r4", StackBehavior.Popref_popi, StackBehavior.Pushr4, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_r4, FlowControl.Next, false, -1);
            Ldelem_r8 = new Opcode("ldelem.r8", StackBehavior.Popref_popi, StackBehavior.Pushr8, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_r8, FlowControl.Next, false, -1);
            Ldelem_ref = new Opcode("ldelem.ref", StackBehavior.Popref_popi, StackBehavior.Pushref, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_ref, FlowControl.Next, false, -1);
            Ldelem_u1 = new Opcode("ldelem.u1", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_u1, FlowControl.Next, false, -1);
            Ldelem_u2 = new Opcode("ldelem.u2", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_u2, FlowControl.Next, false, -1);
            Ldelem_u4 = new Opcode("ldelem.u4", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelem_u4, FlowControl.Next, false, -1);
            Ldelema = new Opcode("ldelema", StackBehavior.Popref_popi, StackBehavior.Pushi, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Ldelema, FlowControl.Next, false, -1);
            // ldfld and ldflda pop the object reference and push the field value or its address,
            // so they pass 0. ldsfld and ldsflda pop nothing and pass +1. All four carry a
            // FieldToken.
            Ldfld = new Opcode("ldfld", StackBehavior.Popref, StackBehavior.Push1, OperandType.FieldToken, OpcodeType.ObjectModel, 1, OpcodeValue.Ldfld, FlowControl.Next, false, 0);
            Ldflda = new Opcode("ldflda", StackBehavior.Popref, StackBehavior.Pushi, OperandType.FieldToken, OpcodeType.ObjectModel, 1, OpcodeValue.Ldflda, FlowControl.Next, false, 0);
            // ldftn pushes a method pointer without popping, +1. ldvirtftn pops the object
            // reference first and so passes 0. Both are two-byte instructions with a MethodToken.
            Ldftn = new Opcode("ldftn", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.MethodToken, OpcodeType.Primitive, 2, OpcodeValue.Ldftn, FlowControl.Next, false, 1);
            // The ldind rows pop an address (Popi) and push the value read through it, net 0. As
            // with the conversions, the push behaviour follows the loaded width: Pushi8 for i8,
            // Pushr4 and Pushr8 for floats, Pushref for ref.
            Ldind_i = new Opcode("ldind.i", StackBehavior.Popi, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_i, FlowControl.Next, false, 0);
            Ldind_i1 = new Opcode("ldind.i1", StackBehavior.Popi, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_i1, FlowControl.Next, false, 0);
            Ldind_i2 = new Opcode("ldind.i2", StackBehavior.Popi, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_i2, FlowControl.Next, false, 0);
            Ldind_i4 = new Opcode("ldind.i4", StackBehavior.Popi, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_i4, FlowControl.Next, false, 0);
            Ldind_i8 = new Opcode("ldind.i8", StackBehavior.Popi, StackBehavior.Pushi8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_i8, FlowControl.Next, false, 0);
            Ldind_r4 = new Opcode("ldind.r4", StackBehavior.Popi, StackBehavior.Pushr4, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_r4, FlowControl.Next, false, 0);
            Ldind_r8 = new Opcode("ldind.r8", StackBehavior.Popi, StackBehavior.Pushr8, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_r8, FlowControl.Next, false, 0);
            Ldind_ref = new Opcode("ldind.ref", StackBehavior.Popi, StackBehavior.Pushref, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_ref, FlowControl.Next, false, 0);
            Ldind_u1 = new Opcode("ldind.u1", StackBehavior.Popi, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_u1, FlowControl.Next, false, 0);
            Ldind_u2 = new Opcode("ldind.u2", StackBehavior.Popi, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_u2, FlowControl.Next, false, 0);
            Ldind_u4 = new Opcode("ldind.u4", StackBehavior.Popi, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldind_u4, FlowControl.Next, false, 0);
            // ldlen pops the array reference and pushes its length, net 0, with no operand.
            Ldlen = new Opcode("ldlen", StackBehavior.Popref, StackBehavior.Pushi, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Ldlen, FlowControl.Next, false, 0);
            Ldloc = new Opcode("ldloc", StackBehavior.Pop0, StackBehavior.Push1, OperandType.VariableIndex, OpcodeType.Primitive, 2, OpcodeValue.Ldloc, FlowControl.Next, false, 1);
            Ldloc_0 = new Opcode("ldloc.0", StackBehavior.Pop0, StackBehavior.Push1, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldloc_0, FlowControl.Next, false, 1);
            Ldloc_1 = new Opcode("ldloc.1", StackBehavior.Pop0, StackBehavior.Push1, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldloc_1, FlowControl.Next, false, 1);
            Ldloc_2 = new Opcode("ldloc.2", StackBehavior.Pop0, StackBehavior.Push1, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldloc_2, FlowControl.Next, false, 1);
            Ldloc_3 = new Opcode("ldloc.3", StackBehavior.Pop0, StackBehavior.Push1, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Ldloc_3, FlowControl.Next, false, 1);
            Ldloc_s = new Opcode("ldloc.s", StackBehavior.Pop0, StackBehavior.Push1, OperandType.ShortVariableIndex, OpcodeType.Macro, 1, OpcodeValue.Ldloc_s, FlowControl.Next, false, 1);
            Ldloca = new Opcode("ldloca", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.VariableIndex, OpcodeType.Primitive, 2, OpcodeValue.Ldloca, FlowControl.Next, false, 1);
            Ldloca_s = new Opcode("ldloca.s", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.ShortVariableIndex, OpcodeType.Macro, 1, OpcodeValue.Ldloca_s, FlowControl.Next, false, 1);
            Ldnull = new Opcode("ldnull", StackBehavior.Pop0, StackBehavior.Pushref, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ldnull, FlowControl.Next, false, 1);
            // ldobj pops an address and pushes the loaded value, net 0, with a TypeToken naming
            // the value type.
            Ldobj = new Opcode("ldobj", StackBehavior.Popi, StackBehavior.Push1, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Ldobj, FlowControl.Next, false, 0);
            Ldsfld = new Opcode("ldsfld", StackBehavior.Pop0, StackBehavior.Push1, OperandType.FieldToken, OpcodeType.ObjectModel, 1, OpcodeValue.Ldsfld, FlowControl.Next, false, 1);
            Ldsflda = new Opcode("ldsflda", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.FieldToken, OpcodeType.ObjectModel, 1, OpcodeValue.Ldsflda, FlowControl.Next, false, 1);
            // ldstr pops nothing and pushes a string reference, +1. Its operand kind is String, a
            // metadata string token rather than inline text.
            Ldstr = new Opcode("ldstr", StackBehavior.Pop0, StackBehavior.Pushref, OperandType.String, OpcodeType.ObjectModel, 1, OpcodeValue.Ldstr, FlowControl.Next, false, 1);
            // ldtoken carries the general Token operand kind rather than a type, method or field
            // token, because in CIL it accepts any of those.
            Ldtoken = new Opcode("ldtoken", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.Token, OpcodeType.Primitive, 1, OpcodeValue.Ldtoken, FlowControl.Next, false, 1);
            Ldvirtftn = new Opcode("ldvirtftn", StackBehavior.Popref, StackBehavior.Pushi, OperandType.MethodToken, OpcodeType.Primitive, 2, OpcodeValue.Ldvirtftn, FlowControl.Next, false, 0);
            // leave and leave.s are unconditional Branch flow with the true flag. They take
            // BranchTarget and ShortBranchTarget operands respectively.
            Leave = new Opcode("leave", StackBehavior.Pop0, StackBehavior.Push0, OperandType.BranchTarget, OpcodeType.Primitive, 1, OpcodeValue.Leave, FlowControl.Branch, true, 0);
            Leave_s = new Opcode("leave.s", StackBehavior.Pop0, StackBehavior.Push0, OperandType.ShortBranchTarget, OpcodeType.Primitive, 1, OpcodeValue.Leave_s, FlowControl.Branch, true, 0);
            // localloc is a two-byte instruction that pops a size and pushes an address, net 0.
            Localloc = new Opcode("localloc", StackBehavior.Popi, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Localloc, FlowControl.Next, false, 0);
            // mkrefany pops an address and pushes a typed reference, net 0, with a TypeToken
            // naming its type.
            Mkrefany = new Opcode("mkrefany", StackBehavior.Popi, StackBehavior.Push1, OperandType.TypeToken, OpcodeType.Primitive, 1, OpcodeValue.Mkrefany, FlowControl.Next, false, 0);
            Mul = new Opcode("mul", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Mul, FlowControl.Next, false, -1);
            Mul_ovf = new Opcode("mul.ovf", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Mul_ovf, FlowControl.Next, false, -1);
            Mul_ovf_un = new Opcode("mul.ovf.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Mul_ovf_un, FlowControl.Next, false, -1);
            Neg = new Opcode("neg", StackBehavior.Pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Neg, FlowControl.Next, false, 0);
            // newarr pops an element count and pushes the new array reference, net 0, with a
            // TypeToken for the element type.
            Newarr = new Opcode("newarr", StackBehavior.Popi, StackBehavior.Pushref, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Newarr, FlowControl.Next, false, 0);
            // newobj pops a variable number of constructor arguments but always pushes the new
            // reference. That makes it the only Varpop row passing 1 rather than 0. It uses Call
            // flow like the call instructions.
            Newobj = new Opcode("newobj", StackBehavior.Varpop, StackBehavior.Pushref, OperandType.MethodToken, OpcodeType.ObjectModel, 1, OpcodeValue.Newobj, FlowControl.Call, false, 1);
            Nop = new Opcode("nop", StackBehavior.Pop0, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Nop, FlowControl.Next, false, 0);
            Not = new Opcode("not", StackBehavior.Pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Not, FlowControl.Next, false, 0);
            Or = new Opcode("or", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Or, FlowControl.Next, false, -1);
            // pop removes one value and pushes none, -1.
            Pop = new Opcode("pop", StackBehavior.Pop1, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Pop, FlowControl.Next, false, -1);
            Readonly = new Opcode("readonly.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.None, OpcodeType.Prefix, 2, OpcodeValue.Readonly, FlowControl.Meta, false, 0);
            // refanytype is a two-byte instruction with no operand. refanyval, in the single-byte
            // table, takes a TypeToken. Each pops one value and pushes one, net 0.
            Refanytype = new Opcode("refanytype", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Refanytype, FlowControl.Next, false, 0);
            Refanyval = new Opcode("refanyval", StackBehavior.Pop1, StackBehavior.Pushi, OperandType.TypeToken, OpcodeType.Primitive, 1, OpcodeValue.Refanyval, FlowControl.Next, false, 0);
            Rem = new Opcode("rem", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Rem, FlowControl.Next, false, -1);
            Rem_un = new Opcode("rem.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Rem_un, FlowControl.Next, false, -1);
            // ret pops a variable count, either nothing or the return value, and passes 0. It is
            // Return flow with the true flag.
            Ret = new Opcode("ret", StackBehavior.Varpop, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Ret, FlowControl.Return, true, 0);
            // rethrow and throw both use Throw flow and the true flag. throw pops the exception
            // reference, -1. rethrow takes nothing from the stack and is a two-byte instruction.
            Rethrow = new Opcode("rethrow", StackBehavior.Pop0, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 2, OpcodeValue.Rethrow, FlowControl.Throw, true, 0);
            Shl = new Opcode("shl", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Shl, FlowControl.Next, false, -1);
            Shr = new Opcode("shr", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Shr, FlowControl.Next, false, -1);
            Shr_un = new Opcode("shr.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Shr_un, FlowControl.Next, false, -1);
            // sizeof pops nothing and pushes the size of the type named by its TypeToken, +1, and
            // is a two-byte instruction.
            Sizeof = new Opcode("sizeof", StackBehavior.Pop0, StackBehavior.Pushi, OperandType.TypeToken, OpcodeType.Primitive, 2, OpcodeValue.Sizeof, FlowControl.Next, false, 1);
            Starg = new Opcode("starg", StackBehavior.Pop1, StackBehavior.Push0, OperandType.VariableIndex, OpcodeType.Primitive, 2, OpcodeValue.Starg, FlowControl.Next, false, -1);
            Starg_s = new Opcode("starg.s", StackBehavior.Pop1, StackBehavior.Push0, OperandType.ShortVariableIndex, OpcodeType.Macro, 1, OpcodeValue.Starg_s, FlowControl.Next, false, -1);
            // The stelem rows pop the array, the index and the value, so each passes -3. The third
            // pop names the value's kind (popi, popi8, popr4, popr8, popref). The generic stelem
            // uses pop1 and a TypeToken instead.
            Stelem = new Opcode("stelem", StackBehavior.Popref_popi_pop1, StackBehavior.Push0, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem, FlowControl.Next, false, -3);
            Stelem_i = new Opcode("stelem.i", StackBehavior.Popref_popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem_i, FlowControl.Next, false, -3);
            Stelem_i1 = new Opcode("stelem.i1", StackBehavior.Popref_popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem_i1, FlowControl.Next, false, -3);
            Stelem_i2 = new Opcode("stelem.i2", StackBehavior.Popref_popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem_i2, FlowControl.Next, false, -3);
            Stelem_i4 = new Opcode("stelem.i4", StackBehavior.Popref_popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem_i4, FlowControl.Next, false, -3);
            Stelem_i8 = new Opcode("stelem.i8", StackBehavior.Popref_popi_popi8, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem_i8, FlowControl.Next, false, -3);
            Stelem_r4 = new Opcode("stelem.r4", StackBehavior.Popref_popi_popr4, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem_r4, FlowControl.Next, false, -3);
            Stelem_r8 = new Opcode("stelem.r8", StackBehavior.Popref_popi_popr8, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem_r8, FlowControl.Next, false, -3);
            Stelem_ref = new Opcode("stelem.ref", StackBehavior.Popref_popi_popref, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Stelem_ref, FlowControl.Next, false, -3);
            // stfld pops the object reference and the value, -2. stsfld, further down, pops only
            // the value, -1.
            Stfld = new Opcode("stfld", StackBehavior.Popref_pop1, StackBehavior.Push0, OperandType.FieldToken, OpcodeType.ObjectModel, 1, OpcodeValue.Stfld, FlowControl.Next, false, -2);
            // The stind rows pop an address and a value, -2. Where the pop behaviour names a
            // width, its second part matches the stored width, as in Popi_popi8 for i8 and
            // Popi_popr4 for r4.
            Stind_i = new Opcode("stind.i", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Stind_i, FlowControl.Next, false, -2);
            Stind_i1 = new Opcode("stind.i1", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Stind_i1, FlowControl.Next, false, -2);
            Stind_i2 = new Opcode("stind.i2", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Stind_i2, FlowControl.Next, false, -2);
            Stind_i4 = new Opcode("stind.i4", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Stind_i4, FlowControl.Next, false, -2);
            Stind_i8 = new Opcode("stind.i8", StackBehavior.Popi_popi8, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Stind_i8, FlowControl.Next, false, -2);
            Stind_r4 = new Opcode("stind.r4", StackBehavior.Popi_popr4, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Stind_r4, FlowControl.Next, false, -2);
            Stind_r8 = new Opcode("stind.r8", StackBehavior.Popi_popr8, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Stind_r8, FlowControl.Next, false, -2);
            Stind_ref = new Opcode("stind.ref", StackBehavior.Popi_popi, StackBehavior.Push0, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Stind_ref, FlowControl.Next, false, -2);
            Stloc = new Opcode("stloc", StackBehavior.Pop1, StackBehavior.Push0, OperandType.VariableIndex, OpcodeType.Primitive, 2, OpcodeValue.Stloc, FlowControl.Next, false, -1);
            Stloc_0 = new Opcode("stloc.0", StackBehavior.Pop1, StackBehavior.Push0, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Stloc_0, FlowControl.Next, false, -1);
            Stloc_1 = new Opcode("stloc.1", StackBehavior.Pop1, StackBehavior.Push0, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Stloc_1, FlowControl.Next, false, -1);
            Stloc_2 = new Opcode("stloc.2", StackBehavior.Pop1, StackBehavior.Push0, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Stloc_2, FlowControl.Next, false, -1);
            Stloc_3 = new Opcode("stloc.3", StackBehavior.Pop1, StackBehavior.Push0, OperandType.None, OpcodeType.Macro, 1, OpcodeValue.Stloc_3, FlowControl.Next, false, -1);
            Stloc_s = new Opcode("stloc.s", StackBehavior.Pop1, StackBehavior.Push0, OperandType.ShortVariableIndex, OpcodeType.Macro, 1, OpcodeValue.Stloc_s, FlowControl.Next, false, -1);
            // stobj pops an address and a value, -2, with a TypeToken naming the stored type.
            Stobj = new Opcode("stobj", StackBehavior.Popi_pop1, StackBehavior.Push0, OperandType.TypeToken, OpcodeType.Primitive, 1, OpcodeValue.Stobj, FlowControl.Next, false, -2);
            Stsfld = new Opcode("stsfld", StackBehavior.Pop1, StackBehavior.Push0, OperandType.FieldToken, OpcodeType.ObjectModel, 1, OpcodeValue.Stsfld, FlowControl.Next, false, -1);
            Sub = new Opcode("sub", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Sub, FlowControl.Next, false, -1);
            Sub_ovf = new Opcode("sub.ovf", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Sub_ovf, FlowControl.Next, false, -1);
            Sub_ovf_un = new Opcode("sub.ovf.un", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Sub_ovf_un, FlowControl.Next, false, -1);
            // switch pops one integer selector and takes a SwitchTargets operand, a table of
            // targets rather than a single one. It uses its own Switch flow kind.
            Switch = new Opcode("switch", StackBehavior.Popi, StackBehavior.Push0, OperandType.SwitchTargets, OpcodeType.Primitive, 1, OpcodeValue.Switch, FlowControl.Switch, false, -1);
            // The field is named Tail, while the OpcodeValue member it passes is Tailcall. Search
            // for both names when tracing uses of this prefix.
            Tail = new Opcode("tail.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.None, OpcodeType.Prefix, 2, OpcodeValue.Tailcall, FlowControl.Meta, false, 0);
            Throw = new Opcode("throw", StackBehavior.Popref, StackBehavior.Push0, OperandType.None, OpcodeType.ObjectModel, 1, OpcodeValue.Throw, FlowControl.Throw, true, -1);
            // unaligned. carries a one-byte SByte operand, as no. does. volatile. and readonly.
            // take none.
            Unaligned = new Opcode("unaligned.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.SByte, OpcodeType.Prefix, 2, OpcodeValue.Unaligned, FlowControl.Meta, false, 0);
            // unbox pops a reference and pushes an address (Pushi). unbox.any pushes the value
            // itself (Push1) and is filed as ObjectModel. Both take a TypeToken.
            Unbox = new Opcode("unbox", StackBehavior.Popref, StackBehavior.Pushi, OperandType.TypeToken, OpcodeType.Primitive, 1, OpcodeValue.Unbox, FlowControl.Next, false, 0);
            Unbox_any = new Opcode("unbox.any", StackBehavior.Popref, StackBehavior.Push1, OperandType.TypeToken, OpcodeType.ObjectModel, 1, OpcodeValue.Unbox_any, FlowControl.Next, false, 0);
            // Unused has marker 2, no operand, Next flow and 0. The arrays below place this single
            // instance at every unassigned index of both tables.
            Unused = new Opcode("unused", StackBehavior.Push0, StackBehavior.Pop0, OperandType.None, OpcodeType.Primitive, 2, OpcodeValue.Unused, FlowControl.Next, false, 0);
            Volatile = new Opcode("volatile.", StackBehavior.Pop0, StackBehavior.Push0, OperandType.None, OpcodeType.Prefix, 2, OpcodeValue.Volatile, FlowControl.Meta, false, 0);
            Xor = new Opcode("xor", StackBehavior.Pop1_pop1, StackBehavior.Push1, OperandType.None, OpcodeType.Primitive, 1, OpcodeValue.Xor, FlowControl.Next, false, -1);

            // Entry n is the instruction whose one-byte encoding is n: Nop at 0, Ldarg_0 at 2,
            // Call at 0x28, Add at 0x58, Callvirt at 0x6F, Box at 0x8C, Ldtoken at 0xD0. Every
            // slot is positional, so inserting or removing an entry shifts each later instruction
            // onto a wrong byte. Change a slot by replacing it in place. Unused fills every gap.
            OurSingleByteOpcodes = new[]
            {
                Nop, Break, Ldarg_0, Ldarg_1, Ldarg_2, Ldarg_3, Ldloc_0, Ldloc_1, Ldloc_2, Ldloc_3, Stloc_0, Stloc_1, 
                Stloc_2, Stloc_3, Ldarg_s, Ldarga_s, Starg_s, Ldloc_s, Ldloca_s, Stloc_s, Ldnull, Ldc_i4_m1, Ldc_i4_0, 
                Ldc_i4_1, Ldc_i4_2, Ldc_i4_3, Ldc_i4_4, Ldc_i4_5, Ldc_i4_6, Ldc_i4_7, Ldc_i4_8, Ldc_i4_s, Ldc_i4, 
                Ldc_i8, Ldc_r4, Ldc_r8, Unused, Dup, Pop, Jmp, Call, Calli, Ret, Br_s, Brfalse_s, Brtrue_s, Beq_s, Bge_s, 
                Bgt_s, Ble_s, Blt_s, Bne_un_s, Bge_un_s, Bgt_un_s, Ble_un_s, Blt_un_s, Br, Brfalse, Brtrue, Beq, Bge, Bgt, 
                Ble, Blt, Bne_un, Bge_un, Bgt_un, Ble_un, Blt_un, Switch, Ldind_i1, Ldind_u1, Ldind_i2, Ldind_u2, 
                Ldind_i4, Ldind_u4, Ldind_i8, Ldind_i, Ldind_r4, Ldind_r8, Ldind_ref, Stind_ref, Stind_i1, Stind_i2, 
                Stind_i4, Stind_i8, Stind_r4, Stind_r8, Add, Sub, Mul, Div, Div_un, Rem, Rem_un, And, Or, Xor, Shl, Shr, 
                Shr_un, Neg, Not, Conv_i1, Conv_i2, Conv_i4, Conv_i8, Conv_r4, Conv_r8, Conv_u4, Conv_u8, Callvirt, Cpobj, Ldobj, 
                Ldstr, Newobj, Castclass, Isinst, Conv_r_un, Unused, Unused, Unbox, Throw, Ldfld, Ldflda, Stfld, Ldsfld, 
                Ldsflda, Stsfld, Stobj, Conv_ovf_i1_un, Conv_ovf_i2_un, Conv_ovf_i4_un, Conv_ovf_i8_un, Conv_ovf_u1_un, 
                Conv_ovf_u2_un, Conv_ovf_u4_un, Conv_ovf_u8_un, Conv_ovf_i_un, Conv_ovf_u_un, Box, Newarr, Ldlen, Ldelema, 
                Ldelem_i1, Ldelem_u1, Ldelem_i2, Ldelem_u2, Ldelem_i4, Ldelem_u4, Ldelem_i8, Ldelem_i, Ldelem_r4, Ldelem_r8, 
                Ldelem_ref, Stelem_i, Stelem_i1, Stelem_i2, Stelem_i4, Stelem_i8, Stelem_r4, Stelem_r8, Stelem_ref, Ldelem, 
                Stelem, Unbox_any, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, 
                Unused, Unused, Unused, Conv_ovf_i1, Conv_ovf_u1, Conv_ovf_i2, Conv_ovf_u2, Conv_ovf_i4, Conv_ovf_u4, 
                Conv_ovf_i8, Conv_ovf_u8, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Refanyval, Ckfinite, 
                Unused, Unused, Mkrefany, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, 
                Ldtoken, Conv_u2, Conv_u1, Conv_i, Conv_ovf_i, Conv_ovf_u, Add_ovf, Add_ovf_un, Mul_ovf, Mul_ovf_un, 
                Sub_ovf, Sub_ovf_un, Endfinally, Leave, Leave_s, Stind_i, Conv_u, Unused, Unused, Unused, Unused, Unused, 
                Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, 
                Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused, Unused
            };
            // Entry n is the instruction encoded as 0xFE followed by n: Arglist at 0, Ceq at 1,
            // Ldarg at 9, Localloc at 0x0F, Readonly at 0x1E, the last of its 31 entries. Unused
            // fills indexes 8, 0x10 and 0x1B. A second byte above 0x1E lies outside this array.
            OurMultiByteOpcodes = new[]
            {
                Arglist, Ceq, Cgt, Cgt_un, Clt, Clt_un, Ldftn, Ldvirtftn, Unused, Ldarg, Ldarga, Starg, Ldloc, Ldloca, 
                Stloc, Localloc, Unused, Endfilter, Unaligned, Volatile, Tail, Initobj, Constrained, Cpblk, Initblk, No, 
                Rethrow, Unused, Sizeof, Refanytype, Readonly
            };
        }

        /// <summary>
        /// Returns the single-byte table itself, not a copy, so every call yields the one array
        /// instance the static constructor filled. Indexing it with a one-byte opcode value gives
        /// that instruction's descriptor, or Unused for an unassigned value.
        /// </summary>
        public static Opcode[] SingleByteOpcodes
        {
            get
            {
                return OurSingleByteOpcodes;
            }
        }

        /// <summary>
        /// Returns the multi-byte table itself, the same array object on every call and shared by
        /// all callers. Index it with the byte that follows 0xFE; for example, index 1 gives the
        /// Ceq descriptor.
        /// </summary>
        public static Opcode[] MultiByteOpcodes
        {
            get
            {
                return OurMultiByteOpcodes;
            }
        }
    }
}
