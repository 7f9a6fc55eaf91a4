using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The library keeps static state (UserMsg, Sicl, the settings, the process's identity), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalroTra.Tests {
  /// <summary>Oscilloscope stand-ins served in this process, one a identity.</summary>
  public static class Scopes {
    private static readonly Dictionary<string, Stubs.Oscilloscope> sScopes = new Dictionary<string, Stubs.Oscilloscope>();

    public static int Port(string identity) {
      lock( sScopes ) {
        if( !sScopes.ContainsKey(identity) ) {
          Stubs.Oscilloscope scope = new Stubs.Oscilloscope(0, identity, "7");
          new Thread(scope.Serve) { IsBackground = true }.Start();
          sScopes[identity] = scope;
        }
        return sScopes[identity].Port;
      }
    }

    public static int UnusedPort() {
      System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      listener.Start();
      int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    public static string TempDir() {
      string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }
  }

  /// <summary>Answers the dialogs that this thread shows next, in turn, from a timer that ticks in
  /// their modal loops.</summary>
  public class DialogAnswerer : IDisposable {
    private readonly System.Windows.Forms.Timer mTimer = new System.Windows.Forms.Timer();
    private readonly Queue<Action<Form>> mAnswers;
    private readonly HashSet<Form> mAnswered = new HashSet<Form>();

    public DialogAnswerer(params Action<Form>[] answers) {
      mAnswers = new Queue<Action<Form>>(answers);
      mTimer.Interval = 50;
      mTimer.Tick += delegate {
        foreach( Form form in Application.OpenForms ) {
          if( form.Visible && !mAnswered.Contains(form) && mAnswers.Count > 0 ) {
            mAnswered.Add(form);
            mAnswers.Dequeue()(form);
            return;
          }
        }
      };
      mTimer.Start();
    }

    public int Left { get { return mAnswers.Count; } }

    public void Dispose() {
      mTimer.Dispose();
    }

    public static Action<Form> Click(string button, Action<Form> check = null) {
      return form => {
        if( check != null ) check(form);
        Find<Button>(form, b => b.Text == button).PerformClick();
      };
    }

    public static Action<Form> Enter(string text, Action<Form> check = null) {
      return form => {
        if( check != null ) check(form);
        Find<TextBox>(form, t => true).Text = text;
        Find<Button>(form, b => b.Text == "OK").PerformClick();
      };
    }

    /// <summary>Asserts that the form shows all of the label's text: it lies within the form, is
    /// high enough for its wrapped text, and no other control covers it.</summary>
    public static void ShowsAll(Form form, Label label) {
      System.Drawing.Size text = TextRenderer.MeasureText(label.Text, label.Font, new System.Drawing.Size(label.Width, 0), TextFormatFlags.WordBreak);
      Assert.True(label.Right <= form.ClientSize.Width && label.Bottom <= form.ClientSize.Height && label.Height >= text.Height,
        label.Bounds + " in " + form.ClientSize + " for text of " + text);
      foreach( Control control in form.Controls ) {
        Assert.False(control != label && control.Bounds.IntersectsWith(label.Bounds), control + " covers " + label.Text);
      }
    }

    public static T Find<T>(Control parent, Func<T, bool> match) where T : Control {
      foreach( Control control in parent.Controls ) {
        T found = control as T;
        if( found != null && match(found) ) return found;
        found = Find(control, match);
        if( found != null ) return found;
      }
      return null;
    }
  }
}
