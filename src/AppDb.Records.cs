/*
 * Declares nested data shapes for AppDb. They cover a mutable per-day sales total, immutable
 * records for single sales slips, trashed rows and imported card entries, a small schema holder,
 * and a SqliteConnection subclass. The types hold data only and carry no logic beyond
 * construction.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using MailKit.Net.Smtp;
using MimeKit;
using QRCoder;
using SkiaSharp;
using UglyToad.PdfPig;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Xml.XPath;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Day can be set only at creation, while every count and amount has a public setter, so a row
    /// can be created for a date and then filled in or added to.
    /// </summary>
    internal sealed class DailySalesRow
    {
        public DateTime Day { get; init; }
        public int Count { get; set; }
        public decimal Sales { get; set; }
        public decimal WalkIn { get; set; }
        public decimal Partners { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Transfer { get; set; }
        public decimal OtherPaid { get; set; }
        public decimal Discount { get; set; }
        public decimal Credit { get; set; }
        public decimal Collected { get; set; }
        public decimal CollectedCash { get; set; }
        public decimal CollectedCard { get; set; }
        public decimal CollectedTransfer { get; set; }
        public decimal CollectedOther { get; set; }
    }

    /// <summary>
    /// Inbox is nullable, so a payload can carry scans with no inbox item.
    /// </summary>
    internal sealed record ScanTrashPayload(List<AutoScanItem> Scans, TelegramInboxItem? Inbox);

    private sealed record TrashRow(long Id, string DeletedAt, string TxDate, string Kind, string PartnerName, double Total, string Payload);

    internal sealed record DailySalesSlip(long TransactionId, DateTime Day, long PartnerId, string PartnerName, bool WalkIn, decimal Amount, decimal Cash, decimal Card, decimal Transfer, decimal OtherPaid, decimal Discount, decimal Credit, string Memo);

    internal sealed record HometaxCardImported(long Id, string PaymentMethod, string VatClass);

    private sealed class SubGuardSchema
    {
        /// <summary>
        /// Starts at -1 until a schema value is assigned, and Tables starts empty.
        /// </summary>
        public long Schema = -1;
        public HashSet<string> Tables = new();
    }

    private sealed partial class LanSubWriteConnection : SqliteConnection
    {
        /// <summary>
        /// Passes the connection string unchanged to SqliteConnection and does nothing else.
        /// </summary>
        public LanSubWriteConnection(string connectionString) : base(connectionString)
        {
        }
    }
}
