using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Threading
{
  /// <summary>
  /// Описывает таймер, на который внутренний таймер держит только слабую ссылку.
  /// </summary>
  public class WeakTimer : IDisposable
  {
    private readonly LifetimeDefinition myLifetimeDefinition;
    /// <summary>
    /// Интервал
    /// </summary>
    public readonly IProperty<TimeSpan> Interval;
    private readonly Timer myStrongTimer;
    /// <summary>
    /// Включен ли таймер.
    /// </summary>
    public readonly IProperty<bool> IsEnabled;
    /// <summary>
    /// Срабатывает, когда тик
    /// </summary>
    public readonly ISimpleSignal Tick = new SimpleSignal("WeakTimer.Tick");

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="WeakTimer"/>.
    /// </summary>
    /// <param name="lifetime">Время жизни.</param>
    public WeakTimer([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) 
        throw new ArgumentNullException("lifetime");

      // Child lifetime ends on Dispose or when the parent lifetime terminates, whichever comes
      // first.
      myLifetimeDefinition = Lifetimes.Define(lifetime, "WeakTimer");
      var newLifetime = myLifetimeDefinition.Lifetime;
      IsEnabled = new Property<bool>(newLifetime, "WeakTimer.IsEnabled", false);
      // Kept at 1 ms or more so the cast to whole milliseconds below never yields 0; 1.5 ms
      // becomes 1.
      Interval = new Property<TimeSpan>(newLifetime, "WeakTimer.Interval", TimeSpan.FromSeconds(1)).EnsureNotBelow(TimeSpan.FromMilliseconds(1));

      myStrongTimer = new Timer();
      newLifetime.AddDispose(myStrongTimer);
      // Turns the timer off when the lifetime ends, so no tick fires after termination.
      newLifetime.AddAction(() => IsEnabled.Value = false);
      Interval.Change.Advise_HasNew(newLifetime, args => myStrongTimer.Interval = (int) args.New.TotalMilliseconds);
      IsEnabled.Change.Advise_HasNew(newLifetime, args => myStrongTimer.Enabled = args.New);
      // The handler holds only this weak reference, so the running WinForms timer does not keep
      // this object alive.
      var pThis = new JetBrains.Util.WeakReference<WeakTimer>(this);
      myStrongTimer.Tick += (sender, e) =>
      {
        try
        {
          WeakTimer @this = pThis.Target;
          if (@this != null)
            @this.Tick.Fire();
          else
            ((IDisposable) sender).Dispose();
        }
        catch (Exception ex)
        {
          // Handler exceptions are logged instead of reaching the WinForms message loop.
          Logger.LogException(ex);
        }
      };
    }

    #region Implementation of IDisposable

    /// <summary>
    /// Выполняет определяемые приложением задачи, связанные с удалением, высвобождением или сбросом неуправляемых ресурсов.
    /// </summary>
    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
    }

    #endregion
  }
}
