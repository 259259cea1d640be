using System;
using JetBrains.DataFlow;

namespace JetBrains.Util.Supplementary {
  /// <summary>
  /// Guard object, allowes to activate/deactivate code branches, current guard state is
  /// exported as <see cref="IsOnDuty"/> property.
  /// </summary>
  public class Guard {
    /// <summary>
    /// The counter is the real state, and the flag is derived from it.
    /// </summary>
    private readonly Property<int> myCounter;
    private readonly IProperty<bool> myIsOnDuty;

    /// <summary>
    /// Initializes a new instance of the <see cref="Guard"/> class.
    /// </summary>
    /// <param name="name">Name of guard, used for watches in debugger.</param>
    public Guard(string name) {
      myCounter = new Property<int>(String.Format("Counter for guard {0}", name));
      myIsOnDuty = new Property<bool>(String.Format("Guard flag for guard {0}", name));
      // The binding keeps IsOnDuty true exactly while the counter is positive.
      new PropertyBinding<int, bool>(myCounter, myIsOnDuty, i => i > 0);
    }

    /// <summary>
    /// Gets readonly guard state, suitable for direct or binded use in if conditions, wire
    /// conditions, checks etc.
    /// </summary>
    /// <value><c>true</c> if some call to the <see cref="OnDuty"/> was called, otherwise
    /// <c>false</c>.</value>
    public IProperty<bool> IsOnDuty {
      get { return myIsOnDuty; }
    }

    /// <summary>
    /// Sets guard state to on-duty, nested calls allowed, <see cref="OffDuty"/> decreases
    /// counter.
    /// </summary>
    public void OnDuty() {
      // Calls nest: two OnDuty calls need two OffDuty calls before the flag turns false.
      myCounter.Value++;
    }

    /// <summary>
    /// Sets guard state to off-duty, decreases on-duty counter; calling it while not on duty
    /// causes <see cref="InvalidOperationException"/>.
    /// </summary>
    public void OffDuty() {
      // This keeps the counter from going negative, which would also let a later OnDuty leave the
      // flag false.
      if (myCounter.Value <= 0) throw new InvalidOperationException("Guard is not on duty");
      myCounter.Value--;
    }
  }
}
