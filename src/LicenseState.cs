using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace InvExport
{
    /// <summary>
    /// Snapshot of the license for display. Title depends only on IsPro, so Kind and ExpiresUtc
    /// never change it.
    /// </summary>
    internal sealed class LicenseState
    {
        public bool IsPro;
        public DateTime? ExpiresUtc;            // null = no time limit
        public string Title => IsPro ? "Pro" : "Lite";
        public string Email = "";
        public string Kind = "";                // "Subscription" | "Lifetime"
        public string Note = "";                // status line for Settings
    }

    /// <summary>
    /// License data kept between sessions. String members start as empty rather than null.
    /// </summary>
    internal sealed class StoredLicense
    {
        public string Key { get; set; } = "";
        public string Kind { get; set; } = "";              // last known subscription / lifetime
        /// <summary>
        /// Needed for deactivation, which releases this machine's slot.
        /// </summary>
        public string ActivationId { get; set; } = "";      // Polar assigns one per activated machine
        public DateTime? ExpiresUtc { get; set; }            // ignored for lifetime keys
        public DateTime? LastCheckUtc { get; set; }
        public string Status { get; set; } = "";            // last known status from Polar
        public string Email { get; set; } = "";             // last known buyer email
    }

}
