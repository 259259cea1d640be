/*
 * Shows task progress on the console. A 250 ms timer turns a four-character spinner and redraws
 * the task name, whole percentage and current item. Start and Stop control the timer. Changing the
 * text redraws at once, and Advance redraws only when the percentage rises. Render locks because
 * System.Timers.Timer raises Elapsed on thread-pool threads.
 */
using System;
using System.Threading;
using Math=System.Math;
using Timer = System.Timers.Timer;

namespace JetBrains.Application.Progress
{
  public class CommandLineProgressIndicator : ProgressIndicatorBase
  {
    private int myCurrentPercentage;
    private int myCurrentStep;
    private readonly Timer myWindTimer;
    private readonly object obj = new object();

    public CommandLineProgressIndicator(string taskName)
      : base(taskName)
    {
      myWindTimer = new Timer(250);
      myWindTimer.Elapsed += myWindTimer_Elapsed;
      MyConsole.Initialize();
    }



    private void myWindTimer_Elapsed(object sender, EventArgs e)
    {
      // The step cycles through 0..3 and wraps back to 0 when it reaches 4.
      myCurrentStep = ++myCurrentStep;

      if (myCurrentStep == 4)
        myCurrentStep = 0;

      Render();
    }

    private void Render()
    {
      lock (obj)
      {
        // The console is cleared before each redraw, so only three lines stay visible.
        MyConsole.Clear();
        string toDisplay = "";
        switch (myCurrentStep)
        {
          case 0:
            toDisplay = "|";
            break;
          case 1:
            toDisplay = "/";
            break;
          case 2:
            toDisplay = "-";
            break;
          case 3:
            toDisplay = "\\";
            break;
        }

        Console.WriteLine(TaskName + " " + toDisplay);
        Console.WriteLine(myCurrentPercentage + "%");
        Console.WriteLine("Current item: " + CurrentItemText);
      }
    }

    public override void Advance(double units)
    {     
      base.Advance(units);
      // The fraction is floored, so 0.257 gives 25. Because only increases are drawn, the
      // displayed percentage never goes down.
      int pct = (int) Math.Floor(Fraction*100);
      if (pct > myCurrentPercentage)
      {
        myCurrentPercentage = pct;
        Render();
      }
    }

    public override void Start(int totalWorkUnits)
    {
      base.Start(totalWorkUnits);
      myWindTimer.Start();
    }

    public override void Stop()
    {
      base.Stop();
      myWindTimer.Stop();
    }

    public override string CurrentItemText
    {
      set
      {
        base.CurrentItemText = value;
        Render();
      }
    }

    public override string TaskName
    {
      set
      {
        base.TaskName = value;
        Render();
      }
    }
  }
}
