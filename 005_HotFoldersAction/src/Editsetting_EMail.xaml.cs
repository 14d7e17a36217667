/*
 * A WPF dialog for editing the settings of an email upload action. It loads the action's data `d`
 * into `smtpdata`, exposes those fields as bindable properties, and moves values between two views
 * through ini-style data: a regular form and an extended property grid. Only `Ok_btn_Click` writes
 * `currentSettings` back into `d`. The Test button sends a sample email on a background thread and
 * shows the result, and the subject and body editors get a context menu for inserting macros.
 */
using System;
using System.Collections.Generic;
using Utils;
using Utils.Localization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HotFolders.Action;
using Utils.Controls;
using TaskProcessor.Communicator;
using System.Linq;

namespace HotFolders.Action
{
  /// <summary>
  /// Interaction logic for Editsetting_EMail.xaml
  /// </summary>
  public partial class Edit_EMail_SettingsDialog : PluginAction_SettingsDialogBase
  {

    #region Construction etc.
    /// <summary>
    /// Pairs of localized label and macro token for the subject and body editors. The null entries
    /// sit between groups and are handed to `ContextMenuMacrosHelper` unchanged.
    /// </summary>
    readonly Tuple<string, object>[] macroList = new Tuple<string, object>[]
    {
      new Tuple<string, object>(T._("Hot Folder name"), "*HFName"),
      new Tuple<string, object>(T._("Document name"), "*DocName"),
      new Tuple<string, object>(T._("Document folder"), "*DocPath"),
      new Tuple<string, object>(T._("Recipient address", "Means Email address"), "*ToAddress"),
      null,
      new Tuple<string, object>(T._("Date (Full format)"), "*Date*LocalDate*"),
      new Tuple<string, object>(T._("Time (Full format)"), "*Time*LocalTime*"),
      null,
      new Tuple<string, object>(T._("Source file author"), "*Author"),
      new Tuple<string, object>(T._("Source file creator"), "*Creator")
    };

    readonly Upload_Action.Data d;
    readonly EditSettingsData esdata;
    /// <summary>
    /// Working set of SMTP values behind the bindable properties and the regular view. The test
    /// send uses a clone of it.
    /// </summary>
    readonly Tp_TorlaRiaSMTPSettings smtpdata = new Tp_TorlaRiaSMTPSettings();

    /// <summary>
    /// The message from `IsDataFilledIn` is discarded, so only the flag is exposed.
    /// </summary>
    public bool IsDataFilled { get { string dummy; return smtpdata.IsDataFilledIn(out dummy); } }
    /// <summary>
    /// Each setter passes an empty property name, which by the `INotifyPropertyChanged` convention
    /// marks every property as changed. This way bindings such as `IsDataFilled` refresh after any
    /// edit.
    /// </summary>
    public string Server { get { return smtpdata.server; } set { smtpdata.server = value; OnPropertyChanged(""); } }
    public string UserName { get { return smtpdata.userName; } set { smtpdata.userName = value; OnPropertyChanged(""); } }
    public string Password { get { return smtpdata.password; } set { smtpdata.password = value; OnPropertyChanged(""); } }
    public Authentication Authentication { get { return smtpdata.authentication; } set { smtpdata.authentication = value; OnPropertyChanged(""); } }
    public int Port { get { return smtpdata.port; } set { smtpdata.port = value; OnPropertyChanged(""); } }
    public string FromAddress { get { return smtpdata.fromAddress; } set { smtpdata.fromAddress = value; OnPropertyChanged(""); } }
    public string ToAddress { get { return smtpdata.toAddress; } set { smtpdata.toAddress = value; OnPropertyChanged(""); } }
    public string Subject { get { return smtpdata.subject; } set { smtpdata.subject = value; OnPropertyChanged(""); } }
    public string Body { get { return smtpdata.body; } set { smtpdata.body = value; OnPropertyChanged(""); } }
    public bool AttachDocumentToEMail { get { return smtpdata.attachDocumentToEMail; } set { smtpdata.attachDocumentToEMail = value; OnPropertyChanged(""); } }

    public Edit_EMail_SettingsDialog(Upload_Action data, Upload_Action.Data d, EditSettingsData esdata)
    {
      this.d = d;
      this.esdata = esdata;
      this.customizeDialog = esdata.customizeDialog;
      // Loads the current email settings of `d` into `smtpdata` before any control exists.
      smtpdata.Assign(d.email);

      object icon;
      string _, __;
      // Only the icon of the variant is used; the two strings are thrown away.
      data.GetVariantDescription(d.variant, out _, out __, out icon);
      Icon = icon as ImageSource;

      // Must run before the named controls (`Extended_pg`, `Regular_grd` and others) are used
      // below.
      InitializeComponent();

      if (esdata.additionalResourceDict != null)
      {
        Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });
      }
      {
        // Hands the named controls and the data object to the base-class fields that the shared
        // dialog logic works with.
        psh = d;
        extended_pg = Extended_pg;
        regular_grd = Regular_grd;
        extended_grd = Extended_grd;
        delim = Delim;
        canResize = true;
      }

      // A saved size is applied only when no custom dialog is given and both stored dimensions are
      // positive, so a zero or negative size leaves the XAML size in place.
      if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
      {
        BeginInit();
        Width = d.dialogWidth;
        Height = d.dialogHeight;
        EndInit();
      }

      ContextMenuMacrosHelper.AddMacroNamesTo(Body_edt.AddMacroName, macroList);
      ContextMenuMacrosHelper.AddMacroNamesTo(Subject_edt.AddMacroName, macroList);

      // Each item's `Tag` carries the enum value, so the selection maps straight to
      // `Authentication`.
      Authentication_cbx.Items.Add(new ComboBoxItem() { Content = T._("None"), Tag = Authentication.None });
      Authentication_cbx.Items.Add(new ComboBoxItem() { Content = T._("Username and password"), Tag = Authentication.Basic });
      Authentication_cbx.Items.Add(new ComboBoxItem() { Content = "OAuth20", Tag = Authentication.OAuthWeb });

      Extended_pg.ShowSearchPanel = true;

      // Serializes `d` into `currentSettings`, the shared ini data the regular and extended views
      // read from and write to.
      d.ToIni(currentSettings);

      // defaults
      var defaultData = new Tp_TorlaRiaSMTPSettings();
      // Reading from an empty `IniFile` leaves the defaults in place. Writing them under
      // "Settings" gives `defaultSettings` the same section layout that the view methods use.
      defaultData.Get(new IniFile(), "Dummy", "");
      defaultData.Set(defaultSettings, "Settings", "");

      FillCurrentView();
      On_Ctor_Finished(Grid_grd);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      On_Window_Loaded();
    }
    void Window_Closed(object sender, EventArgs e)
    {
      ExitFromTestMode();
    }

    private void Ok_btn_Click(object sender, RoutedEventArgs e)
    {
      On_Ok_btn_Clicked(() =>
      {
        // Runs inside the base OK handling and parses the edited ini data back into `d`.
        d.FromIni(currentSettings);
      });
    }

    protected override void RegularViewToIni(IniFile ini)
    {
      smtpdata.Set(ini, "Settings", "");
    }

    protected override void RegularViewFromIni(IniFile ini)
    {
      smtpdata.Get(ini, "Settings", "");
      // A null name refreshes all bindings after `smtpdata` has been reloaded from the ini.
      OnPropertyChanged(null);
    }

    protected override void ExtendedViewFromIni(IniFile ini)
    {
      PropertyItemList listOfItems = new PropertyItemList();

      string section = T._("SMTP");
      // The extended grid shows the server fields and then two booleans. Each boolean defaults to
      // true when its key is missing from the ini.
      Tp_DataStructExtender.Set(Tp_SMTPServerSettings.FromIni(ini, "Settings"), listOfItems, section, "Settings");
      listOfItems.AddBool(section, "Settings", "AttachDocumentToEMail", T._("Attach document to Email"),
        ini.GetBool("Settings", "AttachDocumentToEMail", true, 0), true);

      section = T._("Settings");
      listOfItems.AddBool(section, "Settings", "SettingsFromName", T._("Get upload settings from filename"),
        ini.GetBool("Settings", "SettingsFromName", true, 0), true);
      Extended_pg.FromList(listOfItems);
    }


    #endregion

    #region check if email is properly sent
    async private void Test_btn_Click(object sender, RoutedEventArgs e)
    {
      // A click while a test is running acts as Cancel rather than starting a second send.
      if (inTPTestingMode)
      {
        // The background send cannot be stopped, so the flag is set and the controls are unlocked
        // at once. When the send finishes later, its result is dropped.
        isCancellingDuringTheTestingOperation = true;

        // Exit
        ExitFromTestMode();
        Result_edt.Foreground = Brushes.Red;
        Result_edt.Text = T._("Test canceled");
      }
      else
      {
        // The test communicator is created once and reused. If creation yields null, the click
        // does nothing.
        if (tpc == null) tpc = DesignTime_TP.Create(this, esdata, "Test_SMTP_");

        if (tpc != null)
        {
          EnterToTestMode();
          // The clone keeps the fixed test subject and body out of the user's settings.
          var mail = smtpdata.Clone();
          mail.body = "This is test message to check email settings.";
          mail.subject = "TorlaRia message";
          RC rc = await Task.Run(() =>
          {
            List<string> _ = null;
            // The list passed by reference is not used afterwards.
            return tpc.SendEMail(mail, ref _);
          }); // Execute process on background thread
          // The cancel branch has already unlocked the controls and shown "Test canceled". This
          // late result is dropped and the flag is reset for the next test.
          if (isCancellingDuringTheTestingOperation)
          {
            isCancellingDuringTheTestingOperation = false;
            return;
          }
          if (rc == RC.OK)
          {
            Result_edt.Foreground = Brushes.Green;
            Result_edt.Text = string.Format(T._("Test email was successfully sent to the address: {0}"), mail.toAddress);
          }
          else
          {
            Result_edt.Foreground = Brushes.Red;
            // Prefers the communicator's detailed error text when there is one, otherwise shows
            // only the code description.
            if (!tpc.ErrorDetails.IsNullOrEmpty())
              Result_edt.Text = rc.GetDescription() + ":\n\n" + tpc.ErrorDetails;
            else
              Result_edt.Text = "Failed: " + rc.GetDescription();
          }

          Result_edt.Text += "\n\n" + ConnectionParams();

          ExitFromTestMode();
          isCancellingDuringTheTestingOperation = false;
        }
      }
    }


    private string ConnectionParams()
    {
      // Resolves `Auto` from the port for display only. Port 143 gives Explicit; any other port,
      // for example 587, falls to the default and gives Implicit.
      SslMode sslMode = smtpdata.sslMode; // usually we need to leave this selection to the user. However, there are well-known ports and its better to follow them
      if (sslMode == SslMode.Auto)
      {
        // http://tools.ietf.org/html/rfc6186
        // https://tools.ietf.org/html/rfc8314
        switch (smtpdata.port)
        {
          case 143: sslMode = SslMode.Explicit; break;
          default: case 993: sslMode = SslMode.Implicit; break;
        }
      }
      // Any `SslMode` other than None, Implicit or Explicit prints an empty connection label.
      return
        string.Format("Server: {0}, Port: {1}\n", smtpdata.server, smtpdata.port) +
        string.Format("Connection: {0}, Authentication: {1}\n",
          sslMode == SslMode.None ? "None" :
          sslMode == SslMode.Implicit ? "Implicit (Secure to dedicated port (TLS))" :
          sslMode == SslMode.Explicit ? "Explicit (Secure to regular port (STARTTLS))" : "",
          smtpdata.authentication) +
        "Username: " + smtpdata.userName;
    }

    private void EnterToTestMode()
    {
      Result_edt.Visibility = Visibility.Visible;
      Result_edt.Text = T._("Trying to connect…") + "\n\n" + ConnectionParams();
      Regular_grd.IsEnabled = false;
      Btns_grd.IsEnabled = false;
      BusyIndicator_grd.Visibility = Visibility.Visible;
      // Setting this flag makes the next Test click take the cancel path.
      inTPTestingMode = true;
    }

    private void ExitFromTestMode()
    {
      Regular_grd.IsEnabled = true;
      Btns_grd.IsEnabled = true;
      BusyIndicator_grd.Visibility = Visibility.Hidden;
      inTPTestingMode = false;
    }
    #endregion


    #region macros
    private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      RichTextBoxWithMacros edt = sender as RichTextBoxWithMacros;
      // The menu is built on the first opening only. Tag "empty" marks a menu not yet built, and
      // clearing the tag below keeps the items from being added twice.
      if (edt?.ContextMenu.Tag as string == "empty")
      {
        // The parent item remembers its editor in `Tag` so that `OnContextMenuItemSelected` can
        // find where to insert.
        MenuItem parentmi = new MenuItem()
        {
          Header = T._("Add macros"),
          Tag = edt
        };
        edt.ContextMenu.Items.Add(parentmi);

        ContextMenuMacrosHelper.AddMacrosToContextMenu(parentmi.Items, macroList, OnContextMenuItemSelected);

        edt.ContextMenu.Tag = null;
      }
    }

    private void OnContextMenuItemSelected(object sender, RoutedEventArgs e)
    {
      string val;
      // The clicked item's `Tag` holds the macro token, and its parent's `Tag` holds the target
      // editor. If either is missing, the click is ignored.
      if (!(sender is MenuItem mi && (val = mi.Tag as string) != null)) return;
      if (!(mi.Parent is MenuItem parentmi && parentmi.Tag is RichTextBoxWithMacros edt)) return;

      // The token is converted with `ReplaceToLocalPattern` before it is inserted at the selection
      // or caret.
      edt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(val));
    }
    #endregion
  }
}
