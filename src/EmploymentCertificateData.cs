/*
 * Holds every field of one employment certificate in a single value, with a non-null default for
 * each string so a caller can fill only the fields it knows.
 */
using System.Windows.Forms;
using WF = System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using Microsoft.Data.SqlClient;
using System.Data.OleDb;
using System.Text.Json;

namespace JalvaTec
{
    /// <summary>
    /// Sealed record, so instances compare by value. The fields a builder fills one at a time are
    /// settable; the rest are init-only.
    /// </summary>
    internal sealed record EmploymentCertificateData
    {
        /// <summary>
        /// Kind, IdLabel and Purpose start with fixed Korean text and the other strings start
        /// empty, so none is null unless a caller assigns null.
        /// </summary>
        public string Kind { get; init; } = "재직증명서";
        public string IssueNo { get; init; } = "";
        public string Name { get; init; } = "";
        public string Birth { get; set; } = "";
        public string IdLabel { get; set; } = "생년월일";
        public string Address { get; init; } = "";
        public string Department { get; set; } = "";
        public string Position { get; set; } = "";
        public string Job { get; set; } = "";
        /// <summary>
        /// Dates are plain strings, so nothing here checks their format or that EndDate falls after
        /// StartDate.
        /// </summary>
        public string StartDate { get; set; } = "";
        public string EndDate { get; set; } = "";
        public string Purpose { get; set; } = "제출용";
        public string IssueDate { get; set; } = "";
        public string Company { get; set; } = "";
        public string BizNo { get; set; } = "";
        public string Ceo { get; set; } = "";
        public string CompanyAddress { get; set; } = "";
        public string CompanyPhone { get; set; } = "";
        /// <summary>
        /// Stamp stays false unless a caller sets it.
        /// </summary>
        public bool Stamp { get; set; } = false;
    }
}
