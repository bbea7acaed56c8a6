/*
 * Builds a fixed-size, dark-themed sign-in dialog that collects an e-mail and a password and
 * passes them to License.Activate. On success it closes with DialogResult.OK. On failure it shows
 * the text from License.Message, plus any machine names the result reports, and lets the user
 * retry. An optional notice passed to the constructor is shown in the message area when the dialog
 * opens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorveFen;

public class LoginForm : Form {
  private readonly TextBox email = new TextBox();
  private readonly TextBox pass = new TextBox() { UseSystemPasswordChar = true };
  private readonly Button ok = new Button() { Text = "Entrar" };
  /// <summary>
  /// The message label starts red, so a constructor notice shows red. The click handler switches it
  /// to grey while checking and back to red on failure.
  /// </summary>
  private readonly Label msg = new Label() { AutoSize = false, Height = 54, ForeColor = Color.FromArgb(226, 98, 91) };

  public LoginForm(string notice = null) {
    Text = "DorveFen — entrar";
    Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.FromArgb(24, 24, 26);
    ForeColor = Color.FromArgb(232, 232, 234);
    Font = new Font("Segoe UI", 10f);
    ClientSize = new Size(380, 382);
    Padding = new Padding(24);

    var symbol = new Panel() { Location = new Point(26, 22), Size = new Size(42, 42), BackColor = BackColor };
    symbol.Paint += (_, e) => DrawSymbol(e.Graphics, 0, 0, 3);

    var title = new Label() { Text = "DorveFen", Font = new Font("Segoe UI Semibold", 20f), ForeColor = Color.FromArgb(242, 179, 61), AutoSize = true, Location = new Point(22, 70) };
    var hint = new Label() { Text = "Entre com o e-mail e a senha do seu convite.", AutoSize = true, ForeColor = Color.FromArgb(154, 154, 162), Location = new Point(26, 114) };
    var emailLabel = new Label() { Text = "E-mail", AutoSize = true, Location = new Point(26, 148) };
    email.SetBounds(26, 170, 328, 28);
    var passLabel = new Label() { Text = "Senha", AutoSize = true, Location = new Point(26, 206) };
    pass.SetBounds(26, 228, 328, 28);
    msg.SetBounds(26, 264, 328, 54);
    // A null notice leaves the message area empty.
    msg.Text = notice ?? "";
    ok.SetBounds(26, 322, 328, 36);
    ok.BackColor = Color.FromArgb(224, 160, 48);
    ok.ForeColor = Color.Black;
    ok.FlatStyle = FlatStyle.Flat;

    foreach (var box in new[] { email, pass }) {
      box.BackColor = Color.FromArgb(34, 34, 37);
      box.ForeColor = ForeColor;
      box.BorderStyle = BorderStyle.FixedSingle;
    }

    Controls.AddRange(new Control[] { symbol, title, hint, emailLabel, email, passLabel, pass, msg, ok });
    // AcceptButton lets Enter in either box trigger the same click handler.
    AcceptButton = ok;

    ok.Click += async (_, _) => {
      // The e-mail is trimmed but the password is not, so a password made only of spaces passes
      // this check.
      if (email.Text.Trim() == "" || pass.Text == "") {
        msg.Text = "Preencha e-mail e senha.";
        return;
      }
      // Disabling the button while the await runs stops a second activation starting; every
      // failure path re-enables it.
      ok.Enabled = false;
      msg.ForeColor = Color.FromArgb(154, 154, 162);
      msg.Text = "Conferindo…";
      License.Result result = await License.Activate(email.Text.Trim(), pass.Text);
      if (result.Ok) {
        // Setting DialogResult before Close is what a caller using ShowDialog sees as success.
        DialogResult = DialogResult.OK;
        Close();
        return;
      }
      msg.ForeColor = Color.FromArgb(226, 98, 91);
      string message = License.Message(result.Error);
      string[] machines = result.Machines;
      // With Machines ["A", "B"], this appends " Em uso: A, B." to the message; a null or empty
      // array appends nothing.
      msg.Text = message + (machines != null && machines.Length > 0 ? " Em uso: " + string.Join(", ", result.Machines) + "." : "");
      ok.Enabled = true;
      pass.SelectAll();
      pass.Focus();
    };
  }

  /// <summary>
  /// Paints a 3x3 grid of squares 4u wide on a 5u pitch, so 1u gaps: with u = 3 that is 12-pixel
  /// squares spanning 42 pixels, exactly the panel. Outer columns are amber; the middle column is
  /// light in the middle row and dark above and below.
  /// </summary>
  private static void DrawSymbol(Graphics g, int x, int y, int u) {
    using var amber = new SolidBrush(Color.FromArgb(242, 179, 61));
    using var light = new SolidBrush(Color.FromArgb(255, 217, 140));
    using var dark = new SolidBrush(Color.FromArgb(56, 56, 56));
    for (int row = 0; row < 3; row++) {
      for (int col = 0; col < 3; col++) {
        SolidBrush brush = col != 1 ? amber : row == 1 ? light : dark;
        g.FillRectangle(brush, x + col * 5 * u, y + row * 5 * u, 4 * u, 4 * u);
      }
    }
  }
}
