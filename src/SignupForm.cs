/*
 * Shows a fixed-size, top-most registration dialog that collects an email and an opt-in choice,
 * submits them through SignupClient, verifies the returned token and persists it through an
 * ISignupStateStore. The form opens in its completed view when the loaded state's token already
 * verifies. Otherwise Submit runs one attempt at a time, guarded by activeRequest, completed and
 * leaving, and re-enables input only when the attempt did not finish. Closing or disposal sets
 * leaving and cancels the pending request, so the awaited continuation stops touching controls.
 * SignupStateStore keeps the receipt file's bytes as a baseline and refuses to overwrite the file
 * if it changed since it was read.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ScreenBlur {
  public sealed class SignupForm : Form {
    private readonly SignupClient client;
    private readonly ISignupStateStore store;
    private readonly IRegistrationReceiptVerifier receiptVerifier;
    private readonly Font textFont;
    private readonly Font titleFont;
    private readonly TextBox email;
    private readonly CheckBox marketing;
    private readonly Button submit;
    private readonly Button exit;
    private readonly Label status;
    private readonly TableLayoutPanel layout;
    /// <summary>
    /// Non-null only while a submission is awaiting the client. It is the re-entrancy guard in
    /// Submit and the source that closing and disposal cancel.
    /// </summary>
    private CancellationTokenSource activeRequest;
    /// <summary>
    /// Handed back to SignupClient.Prepare on each attempt, and its RequestId binds the returned
    /// token during verification. It is cleared when the dialog completes or closes.
    /// </summary>
    private SignupSubmission previousSubmission;
    private bool completed;
    /// <summary>
    /// Set once closing or disposal begins. Each step after the await checks it before touching
    /// controls or raising events.
    /// </summary>
    private bool leaving;
    public event EventHandler RegistrationAccepted;
    /// <summary>
    /// Non-null only when the server accepted the registration but the local store threw while
    /// saving it.
    /// </summary>
    public string LocalWarning { get; private set; }
    public RegistrationReceipt ConfirmedReceipt { get; private set; }

    public SignupForm(SignupClient client, ISignupStateStore store,
      SignupStateLoadResult loaded,
      IRegistrationReceiptVerifier receiptVerifier) {
      if (client == null || store == null || loaded == null ||
        loaded.State == null || receiptVerifier == null) {
        throw new ArgumentNullException("registration dependencies");
      }
      this.client = client;
      this.store = store;
      this.receiptVerifier = receiptVerifier;
      // Any exception from verifying the stored token, which is checked with no request id, is
      // treated as having no receipt. An unreadable token therefore leaves the form editable
      // instead of failing construction.
      try {
        ConfirmedReceipt = receiptVerifier.Verify(loaded.State.RegistrationToken,
          null);
      } catch (Exception) {
        ConfirmedReceipt = null;
      }
      completed = ConfirmedReceipt != null;
      textFont = UiTheme.TextFont(10, FontStyle.Regular);
      titleFont = UiTheme.TextFont(16, FontStyle.Bold);
      Text = "Screen Blur | Registration";
      Name = "ScreenBlurSignup";
      AccessibleName = "Screen Blur registration";
      Font = textFont;
      BackColor = UiTheme.Background;
      ForeColor = UiTheme.Foreground;
      StartPosition = FormStartPosition.CenterParent;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowInTaskbar = false;
      TopMost = true;
      AutoScaleDimensions = new SizeF(96, 96);
      AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new Size(490, 434);
      AutoScroll = true;
      layout = new TableLayoutPanel {
        Dock = DockStyle.Top, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
        Padding = new Padding(22)
      };
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      Controls.Add(layout);
      Label heading = Paragraph("Share your email with PeldeRa",
        "SignupTitle", UiTheme.Foreground);
      heading.Font = titleFont;
      layout.Controls.Add(heading);
      layout.Controls.Add(Paragraph("Register once to open Screen Blur. An internet connection is required the first time. After registration, you can use it offline.","SignupRequired",UiTheme.Muted));
      layout.Controls.Add(Paragraph("Email address", "SignupEmailLabel",
        UiTheme.Foreground));
      email = new TextBox {
        Name = "SignupEmail", AccessibleName = "Email address", MaxLength = 254,
        Dock = DockStyle.Top, BackColor = UiTheme.Surface,
        ForeColor = UiTheme.Foreground,
        BorderStyle = BorderStyle.FixedSingle,
        Margin = new Padding(0, 0, 0, 12), TabIndex = 0
      };
      layout.Controls.Add(email);
      marketing = new CheckBox {
        Name = "SignupMarketingOptIn",
        AccessibleName = "Email me PeldeRa updates.",
        Text = "Email me PeldeRa updates.", Checked = false,
        AutoSize = true, Dock = DockStyle.Top,
        Margin = new Padding(0, 0, 0, 12), TabIndex = 1
      };
      layout.Controls.Add(marketing);
      layout.Controls.Add(Paragraph("Registering sends your email, app version and registration choices to PeldeRa. Updates are optional. Screen content stays on your device.",
        "SignupDisclosure", UiTheme.Muted));
      // Starts with the store's load warning, or empty text when there is none.
      status = Paragraph(loaded.Warning ?? "", "SignupStatus", UiTheme.Error);
      status.AccessibleRole = AccessibleRole.StaticText;
      layout.Controls.Add(status);
      var actions = new FlowLayoutPanel {
        AutoSize = true, Dock = DockStyle.Top, WrapContents = true,
        Margin = Padding.Empty
      };
      submit = new ThemeButton { Name = "SubmitSignup",
        AccessibleName = "Register Screen Blur",
        Text = "Register Screen Blur", TabIndex = 2 };
      UiTheme.StyleButton(submit, true);
      submit.Click += Submit;
      exit = new ThemeButton { Name = "ExitRegistration",
        AccessibleName = "Exit Screen Blur", Text = "Exit", TabIndex = 3 };
      UiTheme.StyleButton(exit, false);
      exit.Click += (_, __) => Close();
      actions.Controls.Add(submit);
      actions.Controls.Add(exit);
      layout.Controls.Add(actions);
      // Enter triggers Submit and Escape closes the form, until ShowCompleted moves AcceptButton
      // to the exit button.
      AcceptButton = submit;
      CancelButton = exit;
      // Height fitting waits for Shown because ShowStatus only refits once a window handle exists.
      Shown += (_, __) => {
        FitHeight();
        if (!completed) email.Focus();
      };
      // A verified saved receipt skips input entirely: the fields are disabled, submit is hidden
      // and exit becomes Done.
      if (completed) {
        ShowCompleted("Your registration is saved on this device.");
      }
    }

    /// <summary>
    /// Labels wrap at 440 pixels. The zero height in MaximumSize leaves height unbounded, so long
    /// text grows downward.
    /// </summary>
    private Label Paragraph(string text, string name, Color color) {
      return new Label { Text = text, Name = name, AccessibleName = text,
        AutoSize = true, Dock = DockStyle.Top,
        MaximumSize = new Size(440, 0), ForeColor = color,
        Margin = new Padding(0, 0, 0, 12) };
    }

    /// <summary>
    /// The input is validated with Prepare and the controls are locked before the client call is
    /// awaited. The returned token is verified against this submission's request id, and only then
    /// is the state saved and RegistrationAccepted raised.
    /// </summary>
    private async void Submit(object sender, EventArgs eventArgs) {
      // Ignores clicks while a request is outstanding, after success, or during shutdown,
      // including Enter presses routed through AcceptButton.
      if (activeRequest != null || completed || leaving) return;
      // Validation failures arrive as ArgumentException. Its message is shown, focus returns to
      // the email box, and no request is sent.
      try {
        previousSubmission = SignupClient.Prepare(email.Text,
          marketing.Checked, previousSubmission);
      } catch (ArgumentException error) {
        ShowStatus(error.Message, false);
        email.Focus();
        return;
      }
      // A fresh token source per attempt. Storing it in activeRequest before the await lets
      // OnFormClosing and Dispose cancel this exact request.
      CancellationTokenSource request = new CancellationTokenSource();
      activeRequest = request;
      email.Enabled = false;
      marketing.Enabled = false;
      submit.Enabled = false;
      submit.Text = "Saving...";
      ShowStatus("Saving your registration. Screen Blur opens after confirmation.", false);
      try {
        SignupResult result = await client.SubmitAsync(previousSubmission,
          request.Token);
        // The form may have closed during the await, and touching disposed controls would throw,
        // so the continuation stops here.
        if (leaving || IsDisposed || Disposing) return;
        if (!result.Persisted) {
          ShowStatus(result.Message, false);
          return;
        }
        // Verifying with the submission's RequestId ties the token to this attempt. A null receipt
        // means it did not verify, and the user may retry.
        RegistrationReceipt receipt = receiptVerifier.Verify(
          result.RegistrationToken, previousSubmission.RequestId);
        if (receipt == null) {
          ShowStatus("Registration could not be confirmed. Retry or exit Screen Blur.", false);
          return;
        }
        // Checked again so that closing or a cancellation requested during verification does not
        // turn into a completed registration.
        if (leaving || IsDisposed || Disposing || request.IsCancellationRequested) {
          return;
        }
        ConfirmedReceipt = receipt;
        // Completion is set before the local save, so a store failure still leaves the user
        // registered for this session, reported through LocalWarning.
        completed = true;
        string message = "Your registration was saved with PeldeRa.";
        try {
          store.Save(SignupState.Registered(receipt.Token,
            previousSubmission.MarketingOptIn));
        } catch (Exception) {
          LocalWarning = "Your registration was saved, but its local receipt could not be confirmed. You can use Screen Blur now. Registration may be required on the next launch.";
          message = LocalWarning;
        }
        ShowCompleted(message);
        // Copying the delegate to a local keeps an unsubscription between the null check and the
        // call from causing a null invocation.
        EventHandler accepted = RegistrationAccepted;
        if (!leaving && !IsDisposed && accepted != null) {
          accepted(this, EventArgs.Empty);
        }
      } catch (OperationCanceledException) {
        if (!leaving && !IsDisposed)
          ShowStatus("Registration was cancelled. A request already sent may still have reached PeldeRa. Retry to confirm or exit.", false);
      } catch (Exception) {
        if (!leaving && !IsDisposed)
          ShowStatus("Registration could not be confirmed. Retry or exit Screen Blur.", false);
      } finally {
        activeRequest = null;
        request.Dispose();
        if (!leaving && !IsDisposed && !completed) {
          email.Enabled = true;
          marketing.Enabled = true;
          submit.Enabled = true;
          submit.Text = "Register Screen Blur";
        }
      }
    }

    /// <summary>
    /// Success uses the accent colour and failure the error colour. AccessibleName is updated too,
    /// so screen readers get the new message.
    /// </summary>
    private void ShowStatus(string message, bool success) {
      status.Text = message;
      status.AccessibleName = message;
      status.ForeColor = success ? UiTheme.Accent : UiTheme.Error;
      if (IsHandleCreated) FitHeight();
    }

    /// <summary>
    /// Sizes the client area to the layout, capped at the working area minus 80 but never below
    /// 240. With a 700-pixel working area the cap is 620. A 500-pixel layout fits without
    /// scrolling, while a 700-pixel one gets 620 and scrollbars.
    /// </summary>
    private void FitHeight() {
      Rectangle work = Screen.FromControl(this).WorkingArea;
      // Scrolling is turned off first so a scrollbar does not narrow the width used for measuring.
      AutoScroll = false;
      layout.Width = ClientSize.Width;
      layout.PerformLayout();
      // Takes the larger of the current and preferred heights at this width, since either can lag
      // after text changes.
      int needed = Math.Max(layout.Height, layout.GetPreferredSize(
        new Size(ClientSize.Width, 0)).Height);
      int maximum = Math.Max(240, work.Height - 80);
      ClientSize = new Size(ClientSize.Width, Math.Min(needed, maximum));
      AutoScroll = needed > maximum;
    }

    /// <summary>
    /// Input is cleared and disabled, submit is hidden, and Enter now activates the exit button.
    /// </summary>
    private void ShowCompleted(string message) {
      email.Clear();
      email.Enabled = false;
      marketing.Checked = false;
      marketing.Enabled = false;
      submit.Visible = false;
      exit.Text = "Done";
      exit.AccessibleName = "Done";
      AcceptButton = exit;
      previousSubmission = null;
      ShowStatus(message, true);
    }

    /// <summary>
    /// Sets leaving before cancelling, so a resuming Submit continuation returns without touching
    /// controls or raising RegistrationAccepted.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
      leaving = true;
      if (activeRequest != null) activeRequest.Cancel();
      email.Clear();
      previousSubmission = null;
      base.OnFormClosing(e);
    }

    /// <summary>
    /// The fonts are disposed after base disposal because child controls reference them until they
    /// are torn down.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && activeRequest != null) {
        leaving = true;
        activeRequest.Cancel();
      }
      base.Dispose(disposing);
      if (disposing) {
        textFont.Dispose();
        titleFont.Dispose();
      }
    }
  }

  public interface ISignupStateStore {
    void Save(SignupState state);
  }

  /// <summary>
  /// By default, Decision is pending and the token is empty. Registered builds the only shape the
  /// store accepts.
  /// </summary>
  public sealed class SignupState {
    public string Decision { get; set; }
    public string RegistrationToken { get; set; }
    public bool MarketingOptIn { get; set; }

    public SignupState() {
      Decision = "pending";
      RegistrationToken = "";
    }

    public static SignupState Registered(string token, bool marketing) {
      return new SignupState { Decision = "registered",
        RegistrationToken = token, MarketingOptIn = marketing };
    }
  }

  /// <summary>
  /// Warning is non-null when loading failed and the store fell back to a fresh pending state.
  /// </summary>
  public sealed class SignupStateLoadResult {
    public SignupState State { get; private set; }
    public string Warning { get; private set; }
    public SignupStateLoadResult(SignupState state, string warning) {
      State = state;
      Warning = warning;
    }
  }

  /// <summary>
  /// File-backed store for a single registration.json in the given directory. Public operations
  /// lock on sync. The baseline holds the exact bytes last read or written, so Save can detect
  /// outside changes.
  /// </summary>
  public sealed class SignupStateStore : ISignupStateStore {
    public const int MaximumFileBytes = 4096;
    private readonly object sync = new object();
    private readonly IRegistrationReceiptVerifier receiptVerifier;
    /// <summary>
    /// Null when no file existed at load time. Before each save it is compared byte for byte with
    /// the current file.
    /// </summary>
    private byte[] baseline;
    private bool loaded;
    /// <summary>
    /// Once true, Save refuses to write until a later Load succeeds. This preserves a file that
    /// could not be read or that changed underneath the store.
    /// </summary>
    private bool blocked;
    public string StatePath { get; private set; }

    public SignupStateStore(string directory)
      : this(directory, RegistrationReceiptVerifier.CreateProduction()) {}

    public SignupStateStore(string directory,
      IRegistrationReceiptVerifier verifier) {
      if (String.IsNullOrWhiteSpace(directory)) {
        throw new ArgumentException(
          "A signup settings folder is required.", "directory");
      }
      if (verifier == null) throw new ArgumentNullException("verifier");
      receiptVerifier = verifier;
      StatePath = Path.Combine(Path.GetFullPath(directory),
        "registration.json");
    }

    /// <summary>
    /// A missing file yields a fresh pending state. Expected failures, including an unverifiable
    /// token, set blocked and return a pending state with a warning. Any other exception
    /// propagates.
    /// </summary>
    public SignupStateLoadResult Load() {
      lock (sync) {
        try {
          baseline = Read();
          SignupState state = baseline == null ? new SignupState() :
            Decode(baseline);
          if (baseline != null &&
            receiptVerifier.Verify(state.RegistrationToken, null) == null) {
            throw new InvalidDataException(
              "Registration receipt could not be verified.");
          }
          loaded = true;
          blocked = false;
          return new SignupStateLoadResult(state, null);
        } catch (Exception error) {
          if (!Expected(error)) throw;
          loaded = true;
          blocked = true;
          return new SignupStateLoadResult(new SignupState(),
            "Your registration receipt could not be read. The original file will be preserved.");
        }
      }
    }

    /// <summary>
    /// The incoming state is validated and verified first, and the file is loaded lazily if needed.
    /// The bytes on disk must still equal the baseline before anything is written.
    /// </summary>
    public void Save(SignupState state) {
      lock (sync) {
        Validate(state);
        if (receiptVerifier.Verify(state.RegistrationToken, null) == null) {
          throw new InvalidDataException(
            "Registration receipt could not be verified.");
        }
        if (!loaded) Load();
        if (blocked) {
          throw new InvalidOperationException(
            "Your existing registration receipt could not be changed safely.");
        }
        byte[] current = Read();
        // A mismatch means the file was changed since Load, and blocking prevents overwriting it.
        if (!Equal(current, baseline)) {
          blocked = true;
          throw new InvalidOperationException(
            "Your registration receipt changed outside this app and was preserved.");
        }
        // Only the version and the token are written. Decode reads MarketingOptIn back as false.
        var values = new System.Collections.Generic.Dictionary<string,object>{
          { "version", 1 },
          { "registrationToken", state.RegistrationToken }
        };
        byte[] data = System.Text.Encoding.UTF8.GetBytes(
          new System.Web.Script.Serialization.JavaScriptSerializer()
            .Serialize(values));
        if (data.Length > MaximumFileBytes) {
          throw new InvalidDataException(
            "Registration receipt is too large.");
        }
        string directory = Path.GetDirectoryName(StatePath);
        Directory.CreateDirectory(directory);
        // Random names keep temporary and backup files from colliding with leftovers or with each
        // other.
        string temporary = Path.Combine(directory,
          "registration-" + Guid.NewGuid().ToString("N") + ".tmp");
        string backup = Path.Combine(directory,
          "registration-" + Guid.NewGuid().ToString("N") + ".backup");
        try {
          // CreateNew fails rather than overwrite an existing file. Flush(true) pushes the data to
          // disk before the temporary file is swapped in.
          using (FileStream stream = new FileStream(temporary, FileMode.CreateNew,
            FileAccess.Write, FileShare.None)) {
            stream.Write(data, 0, data.Length);
            stream.Flush(true);
          }
          // With no existing file, the temporary file is moved into place. Otherwise File.Replace
          // swaps it in and keeps the replaced contents as the backup.
          if (current == null) File.Move(temporary, StatePath);
          else {
            File.Replace(temporary, StatePath, backup);
            // If the replaced bytes differ from those read earlier, the file changed during
            // saving. The backup stays on disk and the store blocks.
            byte[] replaced = ReadPath(backup);
            if (!Equal(current, replaced)) {
              blocked = true;
              throw new InvalidOperationException(
                "Your registration receipt changed during saving. Both versions were preserved.");
            }
            File.Delete(backup);
          }
          // The baseline advances only after a successful write, so the next Save compares against
          // what this store wrote.
          baseline = data;
        } finally {
          // Removes the temporary file on failure. Cleanup errors are swallowed so they do not
          // mask the original exception.
          try { if (File.Exists(temporary)) File.Delete(temporary); }
          catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
      }
    }

    private byte[] Read() { return ReadPath(StatePath); }

    /// <summary>
    /// Returns null when the file or its folder is missing. Files over MaximumFileBytes throw
    /// before any read.
    /// </summary>
    private static byte[] ReadPath(string path) {
      try {
        using (FileStream stream = new FileStream(path,
          FileMode.Open, FileAccess.Read, FileShare.Read)) {
          if (stream.Length > MaximumFileBytes) {
            throw new InvalidDataException(
              "Registration receipt exceeds its size limit.");
          }
          byte[] data = new byte[(int)stream.Length];
          int offset = 0;
          // Read may return fewer bytes than requested, so it loops. A zero read before the buffer
          // is full means the file shrank, which throws.
          while (offset < data.Length) {
            int read = stream.Read(data, offset, data.Length - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
          }
          return data;
        }
      } catch (FileNotFoundException) { return null;
      } catch (DirectoryNotFoundException) { return null; } }

    /// <summary>
    /// Accepts exactly two keys: an integer version equal to 1 and a string registrationToken. An
    /// extra, missing or mistyped key is rejected.
    /// </summary>
    private static SignupState Decode(byte[] data) {
      var values = SignupJson.Read(data, MaximumFileBytes);
      object version;
      object token;
      if (values.Count != 2 || !values.TryGetValue("version", out version) ||
        !(version is int) || (int)version != 1 ||
        !values.TryGetValue("registrationToken", out token) ||
        !(token is string)) {
        throw new InvalidDataException("Unsupported registration receipt format.");
      }
      SignupState state = SignupState.Registered((string)token, false);
      Validate(state);
      return state;
    }

    /// <summary>
    /// Requires the registered decision and a token whose shape
    /// RegistrationReceiptVerifier.ValidateTokenShape accepts.
    /// </summary>
    private static void Validate(SignupState state) {
      if (state == null || state.Decision != "registered") {
        throw new InvalidDataException("A registration token is required.");
      }
      RegistrationReceiptVerifier.ValidateTokenShape(state.RegistrationToken);
    }

    /// <summary>
    /// Two nulls are equal and a null never equals an array, so a file appearing or disappearing
    /// counts as a change.
    /// </summary>
    private static bool Equal(byte[] left,byte[] right) {
      if (left == null || right == null) return left == right;
      if (left.Length != right.Length) return false;
      for (int index=0;index<left.Length;index++) {
        if (left[index]!=right[index]) return false;
      }
      return true;
    }

    /// <summary>
    /// These are the failures Load reports as an unreadable receipt. Anything else is rethrown.
    /// </summary>
    private static bool Expected(Exception error) {
      return error is IOException ||
        error is InvalidDataException ||
        error is ArgumentException ||
        error is InvalidOperationException ||
        error is UnauthorizedAccessException ||
        error is System.Security.SecurityException;
    }
  }
}
