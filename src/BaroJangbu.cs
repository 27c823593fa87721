/*
 * Declares four immutable positional records that only carry data and hold no logic; as records
 * they compare by value across all their fields.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using SkiaSharp;
using UglyToad.PdfPig.Content;
namespace JalvaTec
{
sealed record PoSent(DateTime Date, long PartnerId, string OrderId, string Link, string Pin, DateTime SentAt, int RepliedRev, int ScanRev, long ScanId);
/// <summary>
/// Stock and Qty are nullable decimals, so a missing value stays distinct from zero.
/// </summary>
sealed record PoLine(DateTime Date, long PartnerId, long ProductId, decimal? Stock, decimal? Qty, string Slot, string Memo);
/// <summary>
/// SaleDate and ReceivedAt are kept as strings rather than DateTime, and PayloadJson holds unparsed
/// JSON text.
/// </summary>
sealed record ReceivedDoc(long Id, string Token, string Code, string Supplier, string StoreName, string SaleDate, int ItemCount, string ReceivedAt, string PayloadJson, string LastAction);
/// <summary>
/// MyUnitQty is a decimal, so fractional unit quantities are allowed.
/// </summary>
sealed record ReceiveItemMap(string Supplier, string ItemName, string Spec, string MyCode, string MyName, decimal MyUnitQty);
}
