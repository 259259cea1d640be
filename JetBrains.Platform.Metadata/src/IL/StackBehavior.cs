namespace JetBrains.Metadata.IL
{
  /// <summary>
  /// What an instruction pops from or pushes to the evaluation stack (ECMA-335 III, the stack
  /// transition of each instruction): 1 any value, i an integer, i8 an int64, r4/r8 a float,
  /// ref an object reference; Varpop/Varpush depend on the operand.
  /// </summary>
  public enum StackBehavior
  {
    Pop0,
    Pop1,
    Pop1_pop1,
    Popi,
    Popi_pop1,
    Popi_popi,
    Popi_popi8,
    Popi_popi_popi,
    Popi_popr4,
    Popi_popr8,
    Popref,
    Popref_pop1,
    Popref_popi,
    Popref_popi_pop1,
    Popref_popi_popi,
    Popref_popi_popi8,
    Popref_popi_popr4,
    Popref_popi_popr8,
    Popref_popi_popref,
    Varpop,
    Push0,
    Push1,
    Push1_push1,
    Pushi,
    Pushi8,
    Pushr4,
    Pushr8,
    Pushref,
    Varpush
  }
}
