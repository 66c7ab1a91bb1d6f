/*
 * Two WinForms dialogs: CInputDlg asks for a heat exchanger type and whether to select ducts, and
 * CExSelectDlg shows the configurator page in a web browser. addButtons makes OK and Cancel the
 * accept and cancel buttons of both, so Enter and Esc close the dialog with that result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welvidor.Solribex
{
  public class CInputDlg : Form
  {
    /// <summary>
    /// A drop-down list accepts no typed text, so hexType always returns one of the three names,
    /// Rotary until changed.
    /// </summary>
    readonly ComboBox m_hexType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    readonly CheckBox m_selectDucts = new CheckBox { Text = "Select ducts", Dock = DockStyle.Top };

    public CInputDlg()
    {
      Text = "ExSelect";
      m_hexType.Items.AddRange(new object[] { "Rotary", "Plate", "Counterflow" });
      m_hexType.SelectedIndex = 0;
      Controls.AddRange(new Control[] { m_selectDucts, m_hexType });
      addButtons(this);
    }

    public bool selectDucts
    {
      get { return m_selectDucts.Checked; }
    }

    public string hexType()
    {
      return (string)m_hexType.SelectedItem;
    }

    internal static void addButtons(Form form)
    {
      Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
      Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
      form.Controls.AddRange(new Control[] { ok, cancel });
      form.AcceptButton = ok;
      form.CancelButton = cancel;
    }
  }

  public class CExSelectDlg : Form
  {
    readonly WebBrowser m_browser = new WebBrowser { Dock = DockStyle.Fill };
    string m_url;

    public CExSelectDlg()
    {
      Text = "ExSelect";
      Size = new Size(1000, 700);
      Controls.Add(m_browser);
      CInputDlg.addButtons(this);
    }

    public void setUrl(string url)
    {
      m_url = url;
    }

    /// <summary>
    /// Navigation waits until the form is first shown, so setUrl must be called before showing it.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      m_browser.Navigate(m_url);
    }
  }
}
