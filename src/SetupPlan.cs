/*
 * Holds the choices gathered during setup: company details, printer names, backup folder, VAT,
 * license and this PC's role. PcSettings turns the printer, backup and label-mode choices into a
 * per-PC key/value map, trimming values and leaving blank ones out, while CompanyFields pairs each
 * company setting key with its display label.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Serialization;
using QRCoder;
using UglyToad.PdfPig;
using MailKit.Net.Smtp;
using MimeKit;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace JalvaTec;

sealed class SetupPlan
{
    public bool ApplyCompany { get; set; } = true;
    public Dictionary<string, string> Company { get; } = new(StringComparer.Ordinal);
    public bool ApplyPrinters { get; set; } = true;
    public string StatementPrinter { get; set; } = "";
    public string StatementPaper { get; set; } = "";
    public string A4Printer { get; set; } = "";
    public string LabelPrinter { get; set; } = "";
    public bool ApplyBackup { get; set; } = true;
    public string BackupDir { get; set; } = "";
    public bool ApplyVat { get; set; }
    public bool VatExempt { get; set; }
    public bool ApplyLicense { get; set; }
    public string LicenseKey { get; set; } = "";
    public bool LabelPcMode { get; set; }
    public bool SubPc { get; set; }
    /// <summary>
    /// Derived rather than stored, so it is true exactly when SubPc is false.
    /// </summary>
    public bool ReplaceLedger => !SubPc;

    /// <summary>
    /// Twelve fixed pairs of setting key and display label, in the order given here.
    /// </summary>
    internal static readonly (string Key, string Label)[] CompanyFields =
    {
        ("company.name", "상호"),
        ("company.business_number", "사업자번호"),
        ("company.representative", "대표자"),
        ("company.business_type", "업태"),
        ("company.business_category", "종목"),
        ("company.address", "주소"),
        ("company.phone", "전화"),
        ("company.fax", "팩스"),
        ("company.email", "이메일"),
        ("company.bank_name", "은행"),
        ("company.account_number", "계좌번호"),
        ("company.account_holder", "예금주"),
    };

    public Dictionary<string, string> PcSettings()
    {
        var pc = new Dictionary<string, string>(StringComparer.Ordinal);
        // Adds the trimmed value only when it is not blank, so "  HP  " is stored as "HP" and "
        // " leaves the key absent.
        void Put(string key, string value) { if (value.Trim().Length > 0) pc[key] = value.Trim(); }
        if (ApplyPrinters)
        {
            Put("printer_거래명세서", StatementPrinter);
            // The one A4 printer choice fills three document keys.
            Put("printer_A4문서", A4Printer);
            Put("printer_거래내역서", A4Printer);
            Put("printer_주문장", A4Printer);
            Put("printer_라벨", LabelPrinter);
        }
        // Requires both the ApplyBackup flag and a non-blank folder.
        if (ApplyBackup && BackupDir.Trim().Length > 0) pc["backup.external_dir"] = BackupDir.Trim();
        // Set even when ApplyPrinters and ApplyBackup are false.
        if (LabelPcMode) pc["app.pc_mode"] = "label";
        return pc;
    }
}
