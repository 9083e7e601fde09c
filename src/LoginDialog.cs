/*
 * Builds the fixed-size sign-in dialog with email and password boxes, a remember check box, a
 * message label and two buttons. The fields are public so the caller can fill them, read them and
 * handle SignIn itself.
 */
using System.Drawing;
using System.Windows.Forms;

sealed class LoginDialog : Form
{
    public readonly TextBox Email = new TextBox { Location = new Point(25, 45), Width = 330 };
    public readonly TextBox Password = new TextBox { Location = new Point(25, 105), Width = 330, UseSystemPasswordChar = true };
    public readonly CheckBox Remember = new CheckBox { Text = "Bu hesabı hatırla", Location = new Point(25, 140), AutoSize = true };
    public readonly Button SignIn = new Button { Text = "Giriş yap", Location = new Point(25, 230), Size = new Size(160, 37), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(34, 40, 32), ForeColor = Color.White };
    public readonly Label Message = new Label { Location = new Point(25, 172), Size = new Size(330, 50), ForeColor = Color.FromArgb(34, 40, 32) };

    public LoginDialog(Credentials saved)
    {
        Text = "VELDETRA yönetici girişi";
        ClientSize = new Size(380, 290);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(243, 240, 233);
        Font = new Font("Segoe UI", 10F);
        // Only this button carries a DialogResult, so it alone closes the dialog when clicked.
        // SignIn has none, so clicking it leaves the dialog open for the caller to show a message
        // or close it.
        Button cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Location = new Point(195, 230), Size = new Size(160, 37), FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(34, 40, 32) };
        Controls.Add(new Label { Text = "E-posta", Location = new Point(25, 20), AutoSize = true });
        Controls.Add(new Label { Text = "Şifre", Location = new Point(25, 80), AutoSize = true });
        Controls.AddRange(new Control[] { Email, Password, Remember, Message, SignIn, cancel });
        // Enter presses SignIn and Escape presses the cancel button, which closes the dialog with
        // DialogResult.Cancel.
        AcceptButton = SignIn;
        CancelButton = cancel;
        // With a saved account, both boxes are filled and Remember is ticked. Without one, the
        // boxes stay empty and Remember stays unchecked.
        if (saved == null) return;
        Email.Text = saved.Email;
        Password.Text = saved.Password;
        Remember.Checked = true;
    }
}
