using System.Windows.Forms;
using stdole;

// Batch export for Autodesk Inventor drawings and parts / assemblies.

namespace InvExport
{
    /// \brief Which file formats to create.
    public readonly record struct Formats(bool Pdf, bool Dxf, bool Step, bool Flat)
    {
        /// <summary>
        /// False when no format is chosen.
        /// </summary>
        public bool Any => Pdf || Dxf || Step || Flat;
    }

    /// \brief Thrown for every failure the user can act on — {Message} says what happened, {Hint} what to do about it.
    public class FriendlyException : System.Exception
    {
        /// <summary>
        /// Shown to the user next to Message, saying what they can do about the failure.
        /// </summary>
        public string Hint { get; }

        public FriendlyException(string message, string hint, System.Exception inner = null) : base(message, inner) { Hint = hint; }
    }
}
