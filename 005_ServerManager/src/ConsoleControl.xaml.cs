/*
 * Hosts an SSH console in a rich text box: shell output is appended at the end, and the text typed
 * after it is sent as a command when Enter is pressed. On load the control hooks into its data
 * context, giving a shell tab its output writer or giving a monitor tab the Test routine.
 * inputStartPos marks where editable input begins and is reset after every write, and most keys
 * before it are blocked. After output that looks like a password prompt, typed characters are
 * collected in pswd and echoed as asterisks until Enter. Test subscribes to shell events, replays
 * a template's commands with delays, and unsubscribes in its finally block.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ServerManagerLibrary;
using XPlatformShared.Protocols;

namespace ServerManager
{
  public partial class ConsoleControl : UserControl
  {
    bool isInPasswordMode = false;
    string pswd;
    /// <summary>
    /// Caret offset where the current input starts; everything before it is earlier output.
    /// </summary>
    int inputStartPos = 0;

    /// <summary>
    /// Set by Test and used by WriteInputAsync; released in Test's finally block.
    /// </summary>
    uint subscriptionId;

    public ConsoleControl()
    {
      InitializeComponent();
      Loaded += ConsoleControl_Loaded;
      rtb.PreviewKeyDown += OnPreviewKeyDown;
    }

    void ConsoleControl_Loaded(object sender, RoutedEventArgs e)
    {
      if (DataContext is SshShellTabViewModel ssh)
      {
        ssh.WriteOutput = WriteOutput;
        ssh.InitializationComplete();
      }
      else if (DataContext is SshMonitorTabViewModel sshm)
      {
        sshm.TestScript = Test;
      }
      rtb.Focus();
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
      try
      {
        // A negative difference means the caret is inside earlier output, e.g. caret 10 with input
        // start 15 gives -5.
        bool isBefore = rtb.GetCaretPosition() - inputStartPos < 0;
        if (isBefore && e.Key == Key.Back)
        {
          e.Handled = true;
          return;
        }
        // Only caret movement and Ctrl+C are allowed inside earlier output; any other key would
        // edit printed text.
        if (isBefore && 
            e.Key != Key.Left &&
            e.Key != Key.Right &&
            e.Key != Key.Up &&
            e.Key != Key.Down &&
            !(e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
        {
          e.Handled = true;
          return;
        }
        if (e.Key == Key.Enter)
        {
          string pwd;
          if (isInPasswordMode)
          {
            pwd = pswd;
          }
          else
          {
            // In normal mode the command is the text from the input start up to the caret.
            pwd = new TextRange(rtb.GetPointerAt(inputStartPos), rtb.Selection.Start).Text;
          }
          WriteInput(pwd);
          // Both password fields are reset so the next line is read from the box again.
          isInPasswordMode = false;
          pswd = null;
        }
        else
        {
          if (isInPasswordMode)
          {
            // Marked handled so the real character never enters the box; only an asterisk is
            // shown.
            e.Handled = true;
            switch (e.Key)
            {
              case Key.Back:
              case Key.Tab:
              case Key.CapsLock:
              case Key.Escape:
              case Key.PageUp:
              case Key.PageDown:
              case Key.End:
              case Key.Home:
              case Key.Left:
              case Key.Up:
              case Key.Right:
              case Key.Down:
              case Key.PrintScreen:
              case Key.Insert:
              case Key.Delete:
              case Key.LWin:
              case Key.RWin:
              case Key.NumPad0:
              case Key.NumPad1:
              case Key.NumPad2:
              case Key.NumPad3:
              case Key.NumPad4:
              case Key.NumPad5:
              case Key.NumPad6:
              case Key.NumPad7:
              case Key.NumPad8:
              case Key.NumPad9:
              case Key.F1:
              case Key.F2:
              case Key.F3:
              case Key.F4:
              case Key.F5:
              case Key.F6:
              case Key.F7:
              case Key.F8:
              case Key.F9:
              case Key.F10:
              case Key.F11:
              case Key.F12:
              case Key.NumLock:
              case Key.Scroll:
              case Key.LeftShift:
              case Key.RightShift:
              case Key.LeftCtrl:
              case Key.RightCtrl:
              case Key.LeftAlt:
              case Key.RightAlt:
                // Non-printing keys are swallowed without being added to the password.
                return;
            }
            char keychar = e.Key.GetCharFromKey();
            // pswd is null right after a prompt; concatenating a string with null treats the null
            // as empty.
            pswd += keychar.ToString();
            new TextRange(rtb.GetEndPointer(), rtb.GetEndPointer()) { Text = "*" }.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(Colors.White)); ;
          }
        }
      }
      catch(Exception exc)
      {
        Commands.DisplayException(exc);
      }
    }

    public void WriteOutput(string output)
    {
      rtb.IsReadOnly = false;
      // A password prompt starts password mode and discards any partial password.
      if (output != null && output.Length > 0 && output.IsSshPasswordResponse())
      {
        pswd = null;
        isInPasswordMode = true;

      }
      new TextRange(rtb.GetEndPointer(), rtb.GetEndPointer()) { Text = $"{output}" }.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(Colors.White));
      rtb.ScrollToEnd();
      rtb.SetCaretToEnd();
      // The caret is moved to the end first, so the recorded input start falls just after the new
      // output.
      inputStartPos = rtb.GetCaretPosition();
    }

    public void WriteInput(string input)
    {
      if (DataContext is SshShellTabViewModel ssh)
      {
        ssh.WriteLineAsync(input).FireAndForget();
      }
    }

    Task WriteInputAsync(string input)
    {
      return MainViewModel.Instance.SshShellWriteLine(subscriptionId, input);
    }

    public async Task Test(HostModel host, TemplateModel template, CancellationTokenSource cts)
    {
      rtb.Document.Blocks.Clear();
      subscriptionId = await MainViewModel.Instance.SubscribeToSshShell(host, template, OnEventTriggered);
      try
      {
        BaseTemplateTypeModel type = template.TypeModel;
        if (type is SshMonitorModel ssh)
        {
          // Initial wait before the first command; cancelling here throws, skipping all commands
          // but still running finally.
          await Task.Delay(ssh.Timeout, cts.Token);
          foreach (var command in ssh.Commands.Items.ToArray())
          {
            if (cts.IsCancellationRequested)
            {
              break;
            }
            WriteOutput($"{command.Command}\r\n");
            await WriteInputAsync(command.Command);
            // This delay ignores the token, so cancellation is only seen at the next check or the
            // later delay.
            await Task.Delay(command.Timeout);
            if (!string.IsNullOrEmpty(command.Response))
            {
              // If the command's output started password mode, the response is echoed as
              // asterisks.
              if (isInPasswordMode)
              {
                WriteOutput($"{command.Response.ToAsterisk()}\r\n");
                isInPasswordMode = false;
              }
              else
              {
                WriteOutput($"{command.Response}\r\n");
              }
              await WriteInputAsync(command.Response);
              await Task.Delay(command.Timeout, cts.Token);
            }
          }
        }
        else
        {
          return;
        }
      }
      finally
      {
        await MainViewModel.Instance.UnsubscribeFromSshShell(subscriptionId);
      }
    }

    protected void OnEventTriggered(ObjectInterfaceDefinition oid, Event e, params object[] parameters)
    {
      // Events may arrive off the UI thread; posting to the stored context runs the handler where
      // rtb can be touched.
      MainViewModel.Instance.Context.Post(new SendOrPostCallback((x) => OnEventTriggeredUIThread(oid, e, parameters)), null);
    }

    void OnEventTriggeredUIThread(ObjectInterfaceDefinition oid, Event e, params object[] parameters)
    {
      try
      {
        // Only a string in the second parameter is written out; an array shorter than two throws
        // into the catch below.
        if (parameters[1] is string s)
        {
          WriteOutput(s);
        }
      }
      catch(Exception exc)
      {
        Commands.DisplayException(exc);
      }
    }
  }
}
