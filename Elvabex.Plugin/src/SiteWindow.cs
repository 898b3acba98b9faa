/*
 * Shows either a sign-in form or the signed-in account in one body panel, which is cleared and
 * rebuilt for each view. R3 holds the sign-in state. The constructor picks the account view,
 * loaded asynchronously once the window appears, or the form. Signing in runs R3.SignIn off the UI
 * thread and closes the window on success. Loading the account can fall back to the form when R3
 * no longer reports a sign-in, and signing out always returns to the form.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Elvabex.Core;

namespace Elvabex.Plugin;

/// <summary>The SITE window: signing in to the ELVABEX account, the account and its
/// cubes, and signing out. A sign-in closes the window, so the command that asked for
/// it goes on at once.</summary>
internal sealed class SiteWindow : Window
{
    /// <summary>
    /// The only part that changes; each view clears it before adding its own content.
    /// </summary>
    private readonly StackPanel body = new StackPanel();

    public SiteWindow(bool dark)
    {
        Theme.Apply(this, "SITE - ELVABEX", dark);

        var root = new StackPanel();
        root.Children.Add(Theme.TitleBar(this, "site"));
        root.Children.Add(body);
        Content = root;

        // Deferred to Loaded so the account request starts after the window is shown.
        if (R3.SignedIn) Loaded += async (_, _) => await ShowAccount();
        else SignInForm();
    }

    private void SignInForm()
    {
        body.Children.Clear();
        var s = new StackPanel();
        s.Children.Add(Theme.Styled(new TextBlock { Text = "אימייל" }, "FieldLabel"));
        // Explicitly left-to-right, so addresses and passwords read that way in this window.
        var email = new TextBox { Height = 36, FlowDirection = FlowDirection.LeftToRight };
        s.Children.Add(email);
        s.Children.Add(Theme.Styled(new TextBlock { Text = "סיסמה", Margin = new Thickness(0, 12, 0, 0) }, "FieldLabel"));
        var password = new PasswordBox { Height = 36, FlowDirection = FlowDirection.LeftToRight };
        s.Children.Add(password);
        // Doubles as the status line for validation, progress and errors through Say.
        var say = Theme.Note("עוזר AI, כלי AI ונתוני פרויקט, בתשלום בקיובים.");
        say.Margin = new Thickness(0, 12, 0, 0);
        s.Children.Add(say);

        var go = Theme.Styled(new Button { Content = "התחברות", Height = 40, Margin = new Thickness(0, 12, 0, 0), IsDefault = true }, "Primary");
        go.Click += async (_, _) =>
        {
            string mail = email.Text.Trim(), pass = password.Password;
            // The email is trimmed but the password is not. If either is empty, no request is
            // made.
            if (mail.Length == 0 || pass.Length == 0) { Say(say, "הקלידו אימייל וסיסמה.", true); return; }
            // Disabled during the request so a second click cannot start another sign-in. It is
            // re-enabled whether or not the request succeeded.
            go.IsEnabled = false;
            Say(say, "מתחבר…", false);
            // Runs off the UI thread. A null result means success; any other value is the message
            // shown.
            var error = await Task.Run(() => R3.SignIn(mail, pass));
            go.IsEnabled = true;
            if (error != null) { Say(say, error, true); return; }
            Close();
        };
        s.Children.Add(go);

        body.Children.Add(Theme.Section("התחברות לחשבון ELVABEX", s));
        // Focus works only after loading. When the form is rebuilt later, after sign-out or a lost
        // token, focus is set at once.
        if (IsLoaded) email.Focus(); else Loaded += (_, _) => email.Focus();
    }

    private async Task ShowAccount()
    {
        body.Children.Clear();
        body.Children.Add(Theme.Section("החשבון", Theme.Note("טוען…")));
        // The out value is discarded. The call can change R3.SignedIn, which the next line checks.
        var status = await Task.Run(() => R3.Account(out _));
        if (!R3.SignedIn) { SignInForm(); return; }       // the site no longer knows the token

        body.Children.Clear();
        var s = new StackPanel();
        s.Children.Add(new TextBlock { Text = status.Email ?? "", FontWeight = FontWeights.SemiBold });
        // Only the "signed-in" state shows a balance, formatted with N0 in the invariant culture,
        // so 12345 becomes "12,345". Any other state shows the no-connection text.
        s.Children.Add(Theme.Note(status.State == "signed-in"
            ? "יתרה: " + status.Cubes.ToString("N0", CultureInfo.InvariantCulture) + " קיובים"
            : "היתרה לא ידועה כרגע: אין חיבור לשרת של ELVABEX."));

        var signOut = new Button { Content = "התנתקות", Height = 36, Margin = new Thickness(0, 12, 0, 0) };
        signOut.Click += async (_, _) =>
        {
            signOut.IsEnabled = false;
            // The form appears after sign-out whatever the call did. The disabled button is
            // discarded when the body is cleared.
            await Task.Run(R3.SignOut);
            SignInForm();
        };
        s.Children.Add(signOut);
        body.Children.Add(Theme.Section("החשבון", s));
    }

    private static void Say(TextBlock t, string text, bool error)
    {
        t.Text = text;
        // A resource reference, so the colour follows the "Error" or "Dim" theme entry.
        t.SetResourceReference(TextBlock.ForegroundProperty, error ? "Error" : "Dim");
    }
}
