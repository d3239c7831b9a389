/*
 * Text-only row: the note text is stored as the base row's label.
 */
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KyNoteRow : KyRow
    {
        internal KyNoteRow(string text) : base(text)
        {
            ModLog.Every("KyNoteRow.KyNoteRow:7", 2d, "KyNoteRow.KyNoteRow");
        }
    }
}
