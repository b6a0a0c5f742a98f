/*
 * Holds the add-in's help, privacy and terms page addresses and the privacy policy text that
 * PrivacyDialog displays, plus a helper that opens a page in the default browser. Opening a page
 * never throws to the caller.
 */
using System.Diagnostics;

namespace InvExport
{
    /// <summary>
    /// Static and stateless, so any form can call it without creating an instance.
    /// </summary>
    internal static class HelpInfo
    {
        // user-facing web pages
        public const string HelpUrl = "https://addin-vendor.example/help.html";
        /// <summary>
        /// The address behind the dialog's "Open on the web" button.
        /// </summary>
        public const string PrivacyUrl = "https://addin-vendor.example/privacy.html";
        public const string TermsUrl = "https://addin-vendor.example/terms.html";

        // The in-app privacy text is the same text that is published on the page.
        public const string PrivacyText =
@"PRIVACY POLICY  (last updated 2026-11-25)

Export Expert Tool is an add-in for Autodesk Inventor. This is the full text of the policy; the same text is published at https://addin-vendor.example/privacy.html.

1. WHAT THE ADD-IN COLLECTS AND HOW IT IS USED
The add-in works on your computer. Your Inventor models, drawings and exported files are never uploaded to us or to anyone else. The add-in has no usage analytics and no advertising.
It stores these files on your computer, in your user profile (%APPDATA%\InvExport): your settings, presets, remembered quantities and the license state. They are used only to run the add-in.

2. WHAT IS SENT OVER THE INTERNET
Only when you activate or re-check a Pro license, the add-in sends to Polar (polar.sh), the service that issues and validates our licenses:
  - your license key,
  - the name of your computer (so you can see which computers use the key),
  - an anonymous machine ID derived from your system (it cannot be turned back into personal information).
Nothing else is sent. The add-in repeats the license check in the background from time to time and keeps working offline for a grace period when the check cannot be done. Lite users who never enter a key send nothing.
If an update check is added in a future version, it will only request a public version file and will send no personal data.

3. THIRD PARTIES
Polar (polar.sh) is the merchant of record: it processes the payment (with Stripe as payment processor), invoices you, collects sales tax and manages the license key. We do not see or store your card details. Polar shares with us the purchase information needed for support, such as your email address and subscription status. Polar's own privacy policy applies to the data it holds.
We do not sell or share your data with anyone else, and the add-in contains no analytics or advertising components.

4. HOW LONG DATA IS KEPT AND HOW TO DELETE IT
Data on your computer stays until you delete it: close Inventor, delete the add-in folder and the folder %APPDATA%\InvExport.
Purchase and license data held by Polar and by us is kept while your subscription is active and as long as required for tax and accounting, then deleted or anonymized.

5. YOUR CHOICES AND RIGHTS
You can deactivate the license at any time (Settings, License, Deactivate), which releases it from this computer. You may withdraw consent, ask what data we hold about you, or ask us to delete it by writing to support@addin-vendor.example. Billing data held by Polar can also be managed in the Polar customer portal.

6. CHANGES
We may update this policy; the date at the top shows the latest version.

Contact: support@addin-vendor.example";
        /// <summary>
        /// Shortcut used to open the help page.
        /// </summary>
        public static void OpenHelp() => Open(HelpUrl);

        /// <summary>
        /// Hands the address to the Windows shell, so it opens in whatever program is registered
        /// for the link.
        /// </summary>
        public static void Open(string url)
        {
            // UseShellExecute must be true for a web address to start the browser. Any failure is
            // swallowed and nothing is shown to the user.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* no browser / no internet — nothing to do about it */ }
        }
    }
}
