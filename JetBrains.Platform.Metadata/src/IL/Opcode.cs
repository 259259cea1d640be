namespace JetBrains.Metadata.IL
{
  using JetBrains.Annotations;

  /// <summary>
  /// Immutable description of one opcode: its stack effect, operand kind, flow control and encoded
  /// value.
  /// </summary>
  public struct Opcode
  {
    /// <summary>
    /// Must stay equal to the 0xfe prefix the instruction decoder checks for.
    /// </summary>
    public const byte MultiByteOpCodePrefix = 0xfe;

    [NotNull] private readonly string myName;
    private readonly OpcodeType myType;
    private readonly OpcodeValue myValue;

    private readonly FlowControl myFlowControl;
    private readonly bool myEndsUnconditionalJumpBlock;

    private readonly OperandType myOperandType;
    private readonly StackBehavior myPopBehavior;
    private readonly StackBehavior myPushBehavior;
    private readonly int mySize;
    private readonly int myStackChange;

    internal Opcode([NotNull] string name,
                    StackBehavior popBehavior, StackBehavior pushBehavior, OperandType operandType,
                    OpcodeType type, int size, OpcodeValue value,
                    FlowControl flowControl, bool endsUnconditionalJumpBlock,
                    int stackChange)
    {
      myName = name;

      myPopBehavior = popBehavior;
      myPushBehavior = pushBehavior;
      myOperandType = operandType;
      myType = type;
      mySize = size;
      myValue = value;

      myFlowControl = flowControl;
      myEndsUnconditionalJumpBlock = endsUnconditionalJumpBlock;

      myStackChange = stackChange;
    }

    [PublicAPI]
    public int StackChange
    {
      get { return myStackChange; }
    }

    [PublicAPI]
    public bool IsEndsUnconditionalJumpBlock
    {
      get { return myEndsUnconditionalJumpBlock; }
    }

    /// <summary>
    /// Gets the type of operand of instruction.
    /// </summary>
    /// <value>The type of operand of instruction.</value>
    public OperandType OperandType
    {
      get{ return myOperandType; }
    }

    /// <summary>
    /// Gets the flow control information about the instruction.
    /// </summary>
    /// <value>The flow control information about the instruction.</value>
    public FlowControl FlowControl
    {
      get{ return myFlowControl; }
    }

    /// <summary>
    /// Gets the type of the instruction.
    /// </summary>
    public OpcodeType OpcodeType
    {
      get { return myType; }
    }

    /// <summary>
    /// Gets information about the way the instruction pops.
    /// </summary>
    /// <value>Information about the way the instruction pops.</value>
    public StackBehavior StackBehaviorPop
    {
      get { return myPopBehavior; }
    }

    /// <summary>
    /// Gets information about the way the instruction pushes.
    /// </summary>
    /// <value>Information about the way the instruction pushes.</value>
    public StackBehavior StackBehaviorPush
    {
      get { return myPushBehavior; }
    }

    /// <summary>
    /// Gets the size, in bytes, of the instruction.
    /// </summary>
    /// <value>The size, in bytes, of the instruction.</value>
    public int Size
    {
      get { return mySize; }
    }

    /// <summary>
    /// Gets code of the instruction.
    /// </summary>
    public OpcodeValue Value
    {
      get { return myValue; }
    }

    /// <summary>
    /// Gets the name of the instruction.
    /// </summary>
    public string Name
    {
      get { return myName; }
    }

    /// <summary>
    /// Equality compares only the opcode value, and ignores the name and the other attributes.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj is Opcode)
      {
        if (myValue == ((Opcode) obj).Value)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The hash uses the name while Equals uses the value. Two opcodes with equal values but
    /// different names would break hashed collections.
    /// </summary>
    public override int GetHashCode()
    {
      return myName.GetHashCode();
    }

    public override string ToString()
    {
      return myName;
    }
  }
}
