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
    /// Sealed record with init-only properties, so instances compare by value and changes are made
    /// through a with-expression copy.
    /// </summary>
    internal sealed record EmploymentCertificateData
    {
        public string Kind { get; init; } = "재직증명서";
        public string IssueNo { get; init; } = "";
        public string Name { get; init; } = "";
        public string Birth { get; init; } = "";
        /// <summary>
        /// Caption for the Birth value; keep it matching what Birth holds.
        /// </summary>
        public string IdLabel { get; init; } = "생년월일";
        public string Address { get; init; } = "";
        public string Department { get; init; } = "";
        public string Position { get; init; } = "";
        public string Job { get; init; } = "";
        /// <summary>
        /// Dates are plain text: nothing here checks their format or that EndDate follows
        /// StartDate.
        /// </summary>
        public string StartDate { get; init; } = "";
        public string EndDate { get; init; } = "";
        public string Purpose { get; init; } = "제출용";
        public string IssueDate { get; init; } = "";
        public string Company { get; init; } = "";
        public string BizNo { get; init; } = "";
        public string Ceo { get; init; } = "";
        public string CompanyAddress { get; init; } = "";
        public string CompanyPhone { get; init; } = "";
        public bool Stamp { get; init; } = false;
    }
}
