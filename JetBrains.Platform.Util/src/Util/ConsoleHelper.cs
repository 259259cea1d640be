/*
 * Gives the process a Win32 console by reusing its console window or allocating a new one, then
 * writes to it directly through WriteConsole. The static constructor runs this setup once, before
 * any member is first used. Out and Error are synchronized TextWriters around ConsoleTextWriter,
 * which passes each string straight to a console handle. The static Write and WriteLine helpers
 * forward to Out.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace JetBrains.Util {
  class ConsoleHelper {
    #region Win API functions

    [DllImport("kernel32.dll", EntryPoint="AllocConsole")]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
    private static extern uint GetStdHandle(uint nStdHandle);

    /// <summary>
    /// With the default ANSI charset, the runtime marshals the string as ANSI and binds to the A
    /// variant of this function.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "WriteConsole")]
    private static extern bool WriteConsole(uint hConsoleOutput, string message, int nNumberOfCharsToWrite, ref int lpNumberOfCharsWritten, IntPtr lpReserved);

    [DllImport("kernel32.dll", EntryPoint = "SetConsoleMode")]
    private static extern bool SetConsoleMode(uint nConsoleHandle, uint dwMode);

    [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
    private static extern uint GetConsoleWindow();

    [DllImport("kernel32.dll", EntryPoint = "SetConsoleTitle")]
    private static extern bool SetConsoleTitle(string title);

    [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
    private static extern uint GetLastError();

    #endregion

    #region Constants

    private const string KERNEL32 = "kernel32.dll";

    private const uint ENABLE_PROCESSED_INPUT = 0x0001;
    private const uint ENABLE_LINE_INPUT = 0x0002;
    private const uint ENABLE_ECHO_INPUT = 0x0004;
    private const uint ENABLE_WINDOW_INPUT = 0x0008;
    private const uint ENABLE_MOUSE_INPUT = 0x0010;

    private const uint ENABLE_PROCESSED_OUTPUT = 0x0001;
    private const uint ENABLE_WRAP_AT_EOL_OUTPUT = 0x0002;

    /// <summary>
    /// uint.MaxValue - 9 has the bits of -10, the Win32 standard-input handle id; the next two
    /// lines give -11 and -12 the same way.
    /// </summary>
    private const uint STD_INPUT_HANDLE = uint.MaxValue - 9;
    private const uint STD_OUTPUT_HANDLE = uint.MaxValue - 10;
    private const uint STD_ERROR_HANDLE = uint.MaxValue - 11;

    private const uint INVALID_HANDLE_VALUE = uint.MaxValue;

    #endregion

    #region Main class members

    private static Encoding ourEncoding = new ASCIIEncoding();
    private static TextWriter ourStdOutWriter = null;
    private static TextWriter ourStdErrWriter = null;

    /// <summary>
    /// 0 means no console window was found.
    /// </summary>
    private static uint ourHConsoleWindow = 0;

    static ConsoleHelper() {
      // We try to get hadle to a console window associated with the attached process.
      // That fails not only for console attach processes, but also for win-app processes, 
      // which were really started with console window, but perform FreeConsole before any
      // write operations on the console.
      ourHConsoleWindow = GetConsoleWindow();

      // When there is no console window, a new console is allocated and its window handle is
      // fetched again.
      if (ourHConsoleWindow == 0) {
        // Try to allocate a console window and get handle to it
        AllocConsole();
        
        ourHConsoleWindow = GetConsoleWindow();

        // Set console title
        SetConsoleTitle("ReSharper debug console");
      }

      SetConsoleMode(
        GetStdHandle(STD_ERROR_HANDLE),
        ENABLE_PROCESSED_OUTPUT | ENABLE_WRAP_AT_EOL_OUTPUT);

      // Synchronized wraps each writer so calls from different threads are serialized.
      ourStdOutWriter = TextWriter.Synchronized(new ConsoleTextWriter(GetStdHandle(STD_OUTPUT_HANDLE)));
      ourStdErrWriter = TextWriter.Synchronized(new ConsoleTextWriter(GetStdHandle(STD_ERROR_HANDLE)));
    }

    public static TextWriter Out { get { return ourStdOutWriter; } }
    public static TextWriter Error { get { return ourStdErrWriter; } }

    public static void Write(string message)
    {
      Out.Write(message);
    }

    public static void WriteLine(string message)
    {
      Out.WriteLine(message + "\n");
    }

    /// <summary>
    /// The base TextWriter formats the text and then calls Write(string), which ConsoleTextWriter
    /// overrides, so formatted output also goes through WriteConsole.
    /// </summary>
    public static void Write(string format, params object[] arg)
    {
      Out.Write(format, arg);
    }

    public static void WriteLine(string format, params object[] arg)
    {
      Out.WriteLine(format, arg);
    }

    #endregion

    public class ConsoleTextWriter : TextWriter
    {
      private uint myHConsoleOutput;

      internal ConsoleTextWriter(uint hOutput)
      {
        myHConsoleOutput = hOutput;
      }

      public override Encoding Encoding
      {
        get { return ourEncoding; }
      }

      /// <summary>
      /// Writes value.Length characters to the stored handle; a null value throws at value.Length.
      /// </summary>
      public override void Write(string value)
      {
        int charsWritten = 0;
        WriteConsole(myHConsoleOutput, value, value.Length, ref charsWritten, IntPtr.Zero);
        uint error = GetLastError();
      }

      public override void WriteLine(string value)
      {
        // The line ends with "\n" alone; the base WriteLine(format, args) also ends up here.
        Write(value + "\n");
      }
    }
    /// <summary>
    /// Writes two lines, then spins forever, which keeps the process and its console open.
    /// </summary>
    public static void Main() {
      WriteLine("Hello, world");
      WriteLine("Test");
      
      while (true) {
      }
    }
  }
}
